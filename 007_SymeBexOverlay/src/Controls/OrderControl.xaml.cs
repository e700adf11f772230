using System.Windows.Controls;

namespace SymeBex.Overlay.Controls
{
    /// <summary>
    /// Interaction logic for OrderControl.xaml
    /// </summary>
    public partial class OrderControl : UserControl
    {
        /// <summary>
        /// Code-behind for the order control; the control is built from its XAML.
        /// </summary>
        public OrderControl()
        {
            this.InitializeComponent();
        }
    }
}
