/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace SymeBex.Overlay.Views
{
    public partial class Overlay : UserControl
    {
        public Overlay()
        {
            InitializeComponent();
        }
    }
}
