using System.Windows.Controls;

namespace DravaFen.Features.Rayfin;

/// <summary>
///     Interaction logic for MultiSenseSettings.xaml
/// </summary>
public partial class MultiSenseSettings : UserControl
{
    #region Constructors

    /// <summary>
    /// Only loads the XAML; the view model comes from the data context set elsewhere.
    /// </summary>
    public MultiSenseSettings()
    {
        InitializeComponent();
    }

    #endregion
}
