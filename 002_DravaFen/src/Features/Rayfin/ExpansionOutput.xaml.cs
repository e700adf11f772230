using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for ExpansionOutput.xaml
    /// </summary>
    public partial class ExpansionOutput : UserControl
    {
        /// <summary>
        /// Creates the controls declared in the XAML.
        /// </summary>
        public ExpansionOutput()
        {
            InitializeComponent();
        }
    }
}
