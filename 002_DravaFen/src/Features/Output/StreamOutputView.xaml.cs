using System.Windows.Controls;

namespace DravaFen.Features.Output
{
    /// <summary>
    /// Interaction logic for StreamOutputView.xaml.
    /// </summary>
    public partial class StreamOutputView : UserControl
    {
        /// <summary>
        /// Loads the XAML; no other setup happens here.
        /// </summary>
        public StreamOutputView()
        {
            InitializeComponent();
        }
    }
}
