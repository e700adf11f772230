/*
 * Offers a command that opens the new-directory dialog against the project plan view model. If no
 * plan node is selected, it shows a message box through the dialog service instead and stops.
 */
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Shared.Dialogs;
using System.Windows.Controls;

namespace DravaFen.Features.Eventing
{
    public class ProjectDirectoryVM
    {
        private readonly ProjectPlanVM vm;
        private readonly IDialogService dialog;
        private GalaSoft.MvvmLight.CommandWpf.RelayCommand showNewDirectoryCmd;

        public ProjectDirectoryVM(ProjectPlanVM vm, IDialogService dialog)
        {
            this.vm = vm;
            this.dialog = dialog;
        }

        public string DirectoryName { get; set; }
        public GalaSoft.MvvmLight.CommandWpf.RelayCommand ShowNewDirectoryCmd => showNewDirectoryCmd ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
        {
            // The check runs on every execution, so the warning appears each time until a node is
            // chosen.
            if (vm.SelectedNode is null)
            {
                dialog.Show("Please select a project plan item", "SoldeNia", System.Windows.MessageBoxButton.OK);
                return;
            }
            MaterialDesignThemes.Wpf.DialogHost.Show(new NewDirectoryDialog
            {
                DataContext = vm
            }, "RootDialogHost");
        });

    }
}
