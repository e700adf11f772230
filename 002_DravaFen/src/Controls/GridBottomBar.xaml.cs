using System.Windows.Controls;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for GridBottomBar.xaml
    /// </summary>
    public partial class GridBottomBar : UserControl
    {
        /// <summary>
        /// All layout is in the XAML; code-behind only loads it.
        /// </summary>
        public GridBottomBar()
        {
            InitializeComponent();
        }
    }
}
