/*
 * Code-behind for a user control whose only logic is loading its XAML-defined content in the
 * constructor.
 */
using System.Windows.Controls;

namespace SymeBex.Overlay.Controls
{
    /// <summary>
    /// Interaction logic for TransparencySettings.xaml
    /// </summary>
    public partial class TransparencySettings : UserControl
    {
        public TransparencySettings()
        {
            this.InitializeComponent();
        }
    }
}
