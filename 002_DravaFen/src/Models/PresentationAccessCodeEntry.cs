using GalaSoft.MvvmLight;
using SoldeNia.Standard.Models;

namespace DravaFen.Models;

/// <summary>
/// Wraps a <see cref="Presentation"/> with its access code.
/// </summary>
public class PresentationAccessCodeEntry : ObservableObject
{
    private string accessCode = string.Empty;

    /// <summary>
    /// Raises change notification so bound fields update when the code is edited.
    /// </summary>
    public string AccessCode { get => accessCode; set => Set(nameof(AccessCode), ref accessCode, value); }
    /// <summary>
    /// Set once at creation; null! means callers must always supply it in the initializer.
    /// </summary>
    public Presentation Presentation { get; init; } = null!;
}
