/*
 * Code-behind for a WPF user control; its layout comes from the XAML.
 */
using System.Windows.Controls;

namespace DravaFen.Features.Reconnection
{
    public partial class InputReconnection : UserControl
    {
        public InputReconnection()
        {
            InitializeComponent();
        }
    }
}
