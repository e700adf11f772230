/*
 * Code-behind for the activation control; when a hyperlink requests navigation, its absolute URI
 * is opened through the shell and the event is marked handled.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DravaFen.Controls
{
    public partial class Activation : UserControl
    {
        public Activation()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
