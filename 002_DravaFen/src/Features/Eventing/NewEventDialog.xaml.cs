using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Eventing
{
    public partial class NewEventDialog : UserControl
    {
        /// <summary>
        /// New-event dialog whose data context is set by EventCreationVM.
        /// </summary>
        public NewEventDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the dialog host that shows this dialog.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => (Parent as MaterialDesignThemes.Wpf.DialogHost)?.Close(null);
    }
}
