/*
 * Provides a lazily created command that opens a file picker limited to inspection files. On OK it
 * hands the chosen file as a FileInfo to the command supplied as the parameter; cancelling does
 * nothing.
 */
using GalaSoft.MvvmLight.Command;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.IO;
using System.Runtime.CompilerServices;

namespace SoldeNia.Standard.Inspections.Services
{
    public class InspectionFilePickingService
    {
        RelayCommand<System.Windows.Input.ICommand> openFileCmd;

        public RelayCommand<System.Windows.Input.ICommand> OpenFileCmd
        {
            get
            {
                if (openFileCmd == null)
                {
                    openFileCmd = new RelayCommand<System.Windows.Input.ICommand>(c =>
                    {
                        CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                        dialog.DefaultDirectory = "R:";
                        // Restricts the dialog to files with the .si extension, shown under this
                        // label.
                        dialog.Filters.Add(new CommonFileDialogFilter("SoldeNia Inspection", ".si"));
                        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                        {
                            // A null callback discards the selection.
                            c?.Execute(new FileInfo(dialog.FileName));
                        }
                    });
                }
                return openFileCmd;
            }
        }
    }
}
