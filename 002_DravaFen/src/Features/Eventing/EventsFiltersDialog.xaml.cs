/*
 * Code-behind for the event filters dialog; it only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Eventing
{
    public partial class EventsFiltersDialog : UserControl
    {
        public EventsFiltersDialog()
        {
            InitializeComponent();
        }
    }
}
