/*
 * Provides a lazily created command that opens a folder picker. On OK it passes the chosen folder
 * as a DirectoryInfo to the command supplied as the parameter; cancelling does nothing.
 */
using System.IO;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace SoldeNia.Standard.Inspections.Services
{
    public class FolderPickingService
    {
        RelayCommand<System.Windows.Input.ICommand> selectDirectoryCmd;
        public RelayCommand<System.Windows.Input.ICommand> SelectDirectoryCmd
        {
            get
            {
                if (selectDirectoryCmd == null)
                {
                    selectDirectoryCmd = new RelayCommand<System.Windows.Input.ICommand>(c =>
                    {
                        CommonOpenFileDialog dialog = new CommonOpenFileDialog { IsFolderPicker = true };
                        dialog.DefaultDirectory = "R:";

                        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                        {
                            // The callback command receives a DirectoryInfo, and a null callback
                            // simply discards the selection.
                            c?.Execute(new DirectoryInfo(dialog.FileName));
                        }
                    });
                }
                return selectDirectoryCmd;
            }
        }
    }
}
