/*
 * Code-behind for a page; its constructor only loads the markup.
 */
using System.Windows.Controls;

namespace DravaFen.Pages;

public partial class ValidationPage : UserControl
{
    public ValidationPage()
    {
        InitializeComponent();
    }
}
