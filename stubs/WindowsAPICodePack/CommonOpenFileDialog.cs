// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack, not served in a form that
// builds here): CommonOpenFileDialog shown through WPF's own OpenFileDialog, or OpenFolderDialog when
// IsFolderPicker is set; only the members the callers use.
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Unlike the Code Pack's enum, which also has None = 0, this one has only Ok and Cancel, so
    /// ShowDialog reports every outcome other than a confirmed choice as Cancel.
    /// </summary>
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2
    }

    public class CommonFileDialogFilter
    {
        private readonly string displayName;
        private readonly string patterns;

        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            this.displayName = displayName;
            patterns = string.Join(";", extensionList.Split(',', ';')
                .Select(e => e.Trim().TrimStart('*', '.')).Where(e => e.Length > 0).Select(e => "*." + e));
        }

        internal string ToFilterString() => $"{displayName} ({patterns})|{patterns}";
    }

    public class CommonOpenFileDialog
    {
        public string DefaultDirectory { get; set; }

        public bool IsFolderPicker { get; set; }

        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            bool? ok;
            if (IsFolderPicker)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { DefaultDirectory = DefaultDirectory ?? string.Empty };
                ok = dialog.ShowDialog();
                if (ok == true)
                    FileName = dialog.FolderName;
            }
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    DefaultDirectory = DefaultDirectory ?? string.Empty,
                    Filter = string.Join("|", Filters.Select(f => f.ToFilterString()))
                };
                ok = dialog.ShowDialog();
                if (ok == true)
                    FileName = dialog.FileName;
            }
            return ok == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }
    }
}
