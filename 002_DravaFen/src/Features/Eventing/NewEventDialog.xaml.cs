/*
 * Code-behind for the new-event dialog; construction just loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Eventing
{
    public partial class NewEventDialog : UserControl
    {
        public NewEventDialog()
        {
            InitializeComponent();
        }
    }
}
