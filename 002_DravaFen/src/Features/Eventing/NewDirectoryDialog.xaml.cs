using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Eventing
{
    public partial class NewDirectoryDialog : UserControl
    {
        /// <summary>
        /// New-directory dialog whose data context is set by ProjectDirectoryVM.
        /// </summary>
        public NewDirectoryDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the dialog host that shows this dialog.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => (Parent as MaterialDesignThemes.Wpf.DialogHost)?.Close(null);
    }
}
