using System.Windows.Input;

namespace SoldeNia.WPF.Infrastructure.Overlays
{
    /// <summary>
    /// Shows or hides the project header overlay.
    /// </summary>
    public interface IProjectHeaderOverlayService
    {
        ICommand ToggleProjectHeaderOverlayCommand { get; }
    }
}
