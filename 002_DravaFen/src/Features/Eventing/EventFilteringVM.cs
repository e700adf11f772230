/*
 * Provides a command that shows the event filters dialog in "RootDialogHost", using the events
 * view model as its data context.
 */
using System.Windows.Controls;

namespace DravaFen.Features.Eventing
{
    using SoldeNia.WPF.Features.Eventing.Services;
    using SoldeNia.WPF.Features.Eventing.ViewModels;

    public class EventFilteringVM
    {
        private readonly EventsVM vm;
        private GalaSoft.MvvmLight.CommandWpf.RelayCommand showFiltersCmd;

        public EventFilteringVM(EventsVM vm)
        {
            this.vm = vm;
        }

        public GalaSoft.MvvmLight.CommandWpf.RelayCommand ShowFiltersCmd => showFiltersCmd ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
        {
            // The Show task is not awaited, so the command returns as soon as the dialog opens
            // rather than when it closes.
            MaterialDesignThemes.Wpf.DialogHost.Show(new EventsFiltersDialog
            {
                DataContext = vm
            }, "RootDialogHost");
        });
    }
}
