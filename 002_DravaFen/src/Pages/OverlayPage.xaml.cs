using SymeBex.FenreRia.ViewModels;
using SymeBex.Overlay.ViewModels.Overlays;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Pages;

/// <summary>
/// Interaction logic for OverlayPage.xaml
/// </summary>
public partial class OverlayPage : UserControl
{
    public OverlayPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Dependency property so the page's bindings can receive the preview view model from its host;
    /// it stays null until the host sets it.
    /// </summary>
    public PreviewVM PreviewVM
    {
        get { return (PreviewVM)GetValue(PreviewVMProperty); }
        set { SetValue(PreviewVMProperty, value); }
    }

    public static readonly DependencyProperty PreviewVMProperty =
        DependencyProperty.Register("PreviewVM", typeof(PreviewVM), typeof(OverlayPage), new PropertyMetadata(null));

    /// <summary>
    /// Hands the data input change to the selected data overlay, which moves its subscription to
    /// the newly selected input.
    /// </summary>
    private void DataInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ((sender as FrameworkElement)?.DataContext as DataVM)?.SelectionChangedCmd.Execute(e);
    }
}
