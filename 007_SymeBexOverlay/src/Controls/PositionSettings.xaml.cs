using System.Windows.Controls;

namespace SymeBex.Overlay.Controls
{
    /// <summary>
    /// Interaction logic for PositionSettings.xaml
    /// </summary>
    public partial class PositionSettings : UserControl
    {
        /// <summary>
        /// Code-behind for the position settings panel; the panel is built from its XAML.
        /// </summary>
        public PositionSettings()
        {
            this.InitializeComponent();
        }
    }
}
