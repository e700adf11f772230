using System.Windows.Controls;

namespace DravaFen.Pages;

/// <summary>
/// Interaction logic for SingleChannelMode.xaml
/// </summary>
public partial class SingleChannelMode : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the mode's behaviour lives in its bindings.
    /// </summary>
    public SingleChannelMode()
    {
        InitializeComponent();
    }
}
