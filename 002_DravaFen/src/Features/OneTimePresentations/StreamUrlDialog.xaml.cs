/*
 * Code-behind for a user control that only loads its XAML markup and holds no state or logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.OneTimePresentations
{
    /// <summary>
    /// Interaction logic for StreamUrlDialog.xaml
    /// </summary>
    public partial class StreamUrlDialog : UserControl
    {
        public StreamUrlDialog()
        {
            InitializeComponent();
        }
    }
}
