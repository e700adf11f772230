using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for UDPInput.xaml
    /// </summary>
    public partial class UDPInput : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; state and commands live in the view model.
        /// </summary>
        public UDPInput()
        {
            InitializeComponent();
        }
    }
}
