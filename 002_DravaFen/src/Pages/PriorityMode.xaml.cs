using System.Windows.Controls;

namespace DravaFen.Pages;

/// <summary>
/// Interaction logic for PriorityMode.xaml
/// </summary>
public partial class PriorityMode : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the mode's behaviour lives in its bindings.
    /// </summary>
    public PriorityMode()
    {
        InitializeComponent();
    }
}
