/*
 * Collects the distinct presentations chosen on the presentation inputs and shows them in a
 * dialog, where an access code is typed for each one. It then starts every input whose
 * presentation matches. CreateAccessCodeEntries has to run first, because it fills Presentations
 * and opens the dialog. StartInputsCmd later reads those entries, closes the dialog and, on the
 * dispatcher, either clears or starts each matching input.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Standard.Models;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using DravaFen.Models;
using DravaFen.ViewModels;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DravaFen.Services
{
    public class AccessCodeService : ObservableObject
    {
        private readonly IEnumerable<PresentationInputVM> inputs;
        private readonly IEnumerable<PriorityVideo> videos;
        private readonly TransitionerService transitioner;
        private readonly IEnumerable<InputMonitorService> inputMonitorServices;
        private readonly IDispatcher dispatcher;

        public AccessCodeService(   IEnumerable<PresentationInputVM> inputs,
                                    IEnumerable<PriorityVideo> videos,
                                    TransitionerService transitioner,
                                    IEnumerable<InputMonitorService> inputMonitorServices,
                                    IDispatcher dispatcher)
        {
            this.inputs = inputs;
            this.videos = videos;
            this.transitioner = transitioner;
            this.inputMonitorServices = inputMonitorServices;
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// One entry per distinct presentation, pairing it with the access code the user types; the
        /// list is rebuilt on every CreateAccessCodeEntries call.
        /// </summary>
        public ObservableCollection<PresentationAccessCodeEntry> Presentations { get; } = [];

        private bool isDialogOpen;
        public bool IsDialogOpen
        {
            get => isDialogOpen;
            set => Set(ref isDialogOpen, value);
        }

        private RelayCommand? startInputsCmd;
        public RelayCommand StartInputsCmd
        {
            // Built lazily on first read; it has no can-execute check, so it is always enabled.
            get => startInputsCmd ??= new(  () => StartInputs(),
                                            false);
        }

        public void CreateAccessCodeEntries()
        {
            // Inputs with no selection are skipped, and two inputs on the same presentation give
            // one entry, so each code is typed once.
            IEnumerable<Presentation> presentations = inputs.Select(i => i.SelectedPresentation?.Presentation)
                                                            .Where(p => p != null)
                                                            .Distinct()!;

            // With no presentation selected anywhere, the dialog stays closed and the previous
            // entries are left as they were.
            if (!presentations.Any())
            {
                return;
            }

            IsDialogOpen = true;
            // Clear and refill run together through the dispatcher, so the collection is changed
            // on the UI thread.
            dispatcher.Invoke(  () =>
            {
                Presentations.Clear();
                Presentations.AddRange(presentations.Select(p => new PresentationAccessCodeEntry() { Presentation = p }));
            });
        }

        private void StartInputs()
        {
            IsDialogOpen = false;

            if (!Presentations.Any())
            {
                return;
            }

            dispatcher.Invoke(async () =>
            {
                foreach (PresentationAccessCodeEntry item in Presentations)
                {
                    // Inputs are matched to the entry by presentation Id, so one entry can start
                    // several inputs.
                    IEnumerable<PresentationInputVM> targetInputs = inputs.Where(i => i?.SelectedPresentation?.Presentation.Id == item.Presentation.Id);
                    foreach (PresentationInputVM input in targetInputs)
                    {
                        /* The saved presentation information doesn't match what's on the server now. 
                        * The presentation was changed or corrupted re: an older or new version was found in the folder
                        */
                        if (item.Presentation.AccessCode != item.AccessCode || !item.Presentation.IsStarted)
                        {
                            // A code that differs from the presentation's, or a presentation not
                            // yet started, clears the input's selection instead of starting it.
                            input.SelectedPresentation = null;
                        }
                        else
                        {
                            // The monitor list is indexed by input Id minus one, so Id 1 selects
                            // the first monitor service; the input is selected before its code is
                            // set and it is started.
                            inputMonitorServices.ToArray()[input.Id - 1].SelectInputCmd.Execute(input);
                            input.AccessCode = item.AccessCode;
                            await input.StartAsync(item.Presentation);
                        }
                    }
                }
            });
        }
    }
}
