/*
 * Code-behind for a details panel that swallows the Enter key inside one stack panel.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace DravaFen.Features.Projects
{
    /// <summary>
    /// Interaction logic for ProjectDetailsControl.xaml
    /// </summary>
    public partial class ProjectDetailsControl : UserControl
    {
        public ProjectDetailsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Marking Enter as handled in the tunneling preview phase keeps child controls from
        /// receiving it.
        /// </summary>
        private void StackPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
            }
        }
    }
}
