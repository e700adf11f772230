using SymeBex.FenreRia.ViewModels;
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
}
