/*
 * Starts and stops a group of EdgeOutputVMs as one unit and keeps an IsStreaming flag for binding.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.WPF.Shared.DebugLogging;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.DVR.Models;
using SymeBex.FenreRia.Models;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Features.Edge
{
    public class MultiChannelEdgeOutputVM : ObservableObject
    {
        IEnumerable<EdgeOutputVM> outputVMs;
        bool isStreaming;
        RelayCommand startCmd, stopCmd;

        public MultiChannelEdgeOutputVM(IEnumerable<EdgeOutputVM> outputVMs)
        {
            this.outputVMs = outputVMs;
        }

        public bool IsStreaming
        {
            get => isStreaming;
            set => Set(nameof(IsStreaming), ref isStreaming, value);
        }

        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(() =>
        {
            // Only outputs with a SelectedInput are started. The filter is re-evaluated on each
            // run.
            foreach (EdgeOutputVM outVM in outputVMs.Where(o => o.SelectedInput != null))
                outVM.StartCmd.Execute(false);

            // Set to true even when no output had an input to start.
            IsStreaming = true;
        }));

        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(() =>
        {
            // Stop goes to every output, including ones that were never started.
            foreach (EdgeOutputVM outVM in outputVMs)
                outVM.StopCmd.Execute(false);

            IsStreaming = false;
        }));
    }
}
