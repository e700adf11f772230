/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace SymeBex.DVROverlay.Views
{
    public partial class Output : UserControl
    {

        public Output()
        {
            this.InitializeComponent();
        }
    }
}
