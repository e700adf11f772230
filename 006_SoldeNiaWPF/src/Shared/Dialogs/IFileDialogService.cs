namespace SoldeNia.WPF.Shared.Dialogs
{
    /// <summary>
    /// Asks the user for a file.
    /// </summary>
    public interface IFileDialogService
    {
        /// <summary>
        /// Shows a save dialog; true when the user chose a file, whose full path is then in
        /// <paramref name="fileName"/>.
        /// </summary>
        bool SaveFileDialog(out string fileName, string title, string defaultFileName, string filter, string defaultExtension);
    }
}
