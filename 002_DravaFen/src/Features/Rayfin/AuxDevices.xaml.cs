using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for AuxDevices.xaml
    /// </summary>
    public partial class AuxDevices : UserControl
    {
        /// <summary>
        /// Creates the controls declared in the XAML.
        /// </summary>
        public AuxDevices()
        {
            InitializeComponent();
        }
    }
}
