using System.Windows.Controls;

namespace SymeBex.Overlay.Controls
{
    /// <summary>
    /// Interaction logic for FontSettings.xaml
    /// </summary>
    public partial class FontSettings : UserControl
    {
        /// <summary>
        /// Code-behind for the font settings panel; the panel is built from its XAML.
        /// </summary>
        public FontSettings()
        {
            this.InitializeComponent();
        }
    }
}
