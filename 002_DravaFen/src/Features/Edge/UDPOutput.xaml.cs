using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for UDPOutput.xaml
    /// </summary>
    public partial class UDPOutput : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; state and commands live in the view model.
        /// </summary>
        public UDPOutput()
        {
            InitializeComponent();
        }
    }
}
