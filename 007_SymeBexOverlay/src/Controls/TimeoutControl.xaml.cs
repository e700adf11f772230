using System.Windows.Controls;

namespace SymeBex.Overlay.Controls
{
    /// <summary>
    /// Interaction logic for TimeoutControl.xaml
    /// </summary>
    public partial class TimeoutControl : UserControl
    {
        /// <summary>
        /// Code-behind for the timeout control; the control is built from its XAML.
        /// </summary>
        public TimeoutControl()
        {
            this.InitializeComponent();
        }
    }
}
