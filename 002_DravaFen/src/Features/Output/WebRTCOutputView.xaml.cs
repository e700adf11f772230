/*
 * Code-behind for a WPF user control; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace DravaFen.Features.Output
{
    public partial class WebRTCOutputView : UserControl
    {
        public WebRTCOutputView()
        {
            this.InitializeComponent();
        }
    }
}
