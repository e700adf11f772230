/*
 * Code-behind for a WPF user control; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace DravaFen.Features.Output
{
    public partial class SRTOutputView : UserControl
    {
        public SRTOutputView()
        {
            InitializeComponent();
        }
    }
}
