using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for BaudStandard.xaml
    /// </summary>
    public partial class BaudStandard : UserControl
    {
        /// <summary>
        /// Creates the controls declared in the XAML.
        /// </summary>
        public BaudStandard()
        {
            InitializeComponent();
        }
    }
}
