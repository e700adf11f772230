/*
 * Exposes a command that opens the new-event dialog in the "RootDialogHost" dialog host, with the
 * shared events view model as its data context.
 */
using SoldeNia.WPF.Features.Eventing.ViewModels;

namespace DravaFen.Features.Eventing
{
    public class EventCreationVM
    {
        private readonly EventsVM vm;
        private GalaSoft.MvvmLight.CommandWpf.RelayCommand addingEventCmd;

        public EventCreationVM(EventsVM vm)
        {
            this.vm = vm;
        }

        /// <summary>
        /// The ??= creates the command on first access and caches it, so every binding gets the
        /// same instance.
        /// </summary>
        public GalaSoft.MvvmLight.CommandWpf.RelayCommand AddingEventCmd => addingEventCmd ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
        {
            var addEventDialog = new NewEventDialog
            {
                DataContext = vm
            };
            await MaterialDesignThemes.Wpf.DialogHost.Show(addEventDialog, "RootDialogHost");
        });
    }
}
