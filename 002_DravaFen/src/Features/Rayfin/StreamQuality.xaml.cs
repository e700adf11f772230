using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for StreamQuality.xaml
    /// </summary>
    public partial class StreamQuality : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public StreamQuality()
        {
            InitializeComponent();
        }
    }
}
