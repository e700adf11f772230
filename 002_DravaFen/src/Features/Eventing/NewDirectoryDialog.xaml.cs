/*
 * Code-behind for the new-directory dialog; it only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Eventing
{
    public partial class NewDirectoryDialog : UserControl
    {
        public NewDirectoryDialog()
        {
            InitializeComponent();
        }
    }
}
