/*
 * Shows WPF's save file dialog on the application's dispatcher and returns the chosen path through
 * an out parameter.
 */
using System.Windows;
using Microsoft.Win32;

namespace SoldeNia.WPF.Shared.Dialogs
{
    /// <summary>
    /// The program's <see cref="IFileDialogService"/>: WPF's own save dialog, shown on the UI
    /// thread whichever thread asks.
    /// </summary>
    public class FileDialogService : IFileDialogService
    {
        public bool SaveFileDialog(out string fileName, string title, string defaultFileName, string filter, string defaultExtension)
        {
            fileName = string.Empty;
            // Without a running Application there is no UI thread to show the dialog on, so it
            // returns false with an empty name.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return false;
            }

            var dialog = new SaveFileDialog { Title = title, FileName = defaultFileName, Filter = filter, DefaultExt = defaultExtension };
            // Invoke blocks the caller until the dialog closes; a cancel gives false or null, both
            // taken as no file.
            if (dispatcher.Invoke(() => dialog.ShowDialog() != true))
            {
                return false;
            }

            fileName = dialog.FileName;
            return true;
        }
    }
}
