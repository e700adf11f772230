/*
 * Tracks a set of per-input reconnection services and merges their separate IsReconnectingChanged
 * events into one combined state. Each event recomputes IsReconnecting over every service. When
 * the combined state goes from false to true, a 30-second timer starts. When it goes back to
 * false, the help flag is cleared and the timer stops. ReconnectingInputs is kept in step through
 * the dispatcher. Start must be called to begin reconnection on every service, and StopCmd stops
 * whatever is listed as reconnecting at that moment.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using DravaFen.Features.Reconnection;
using SymeBex.FenreRia.Abstractions;
using SymeBex.FenreRia.Models;
using DravaFen.ViewModels;
using System.Windows.Controls;
using System;
using System.Linq;
using SoldeNia.WPF.Shared.Dispatch;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using System.Timers;
using Timer = System.Timers.Timer;

namespace DravaFen.Features
{
    public class MultiInputReconnectionService : ObservableObject
    {
        /// <summary>
        /// System.Timers.Timer repeats by default, so while this timer runs its handler re-reads
        /// IsReconnecting every 30 seconds.
        /// </summary>
        private Timer additionalHelpTimer = new(TimeSpan.FromSeconds(30).TotalMilliseconds);
        private readonly IDispatcher dispatcher;
        private readonly IEnumerable<InputReconnectionService> inputReconnectionServices;
        private bool isAdditionalHelpMinimized, isReconnecting, isStopExecuting, showAdditionalHelp;
        private RelayCommand stopCmd;
        private RelayCommand<bool> toggleAdditionalHelpCmd;

        public MultiInputReconnectionService(IEnumerable<InputReconnectionService> inputReconnectionServices, IDispatcher dispatcher)
        {
            this.inputReconnectionServices = inputReconnectionServices;
            this.dispatcher = dispatcher;

            foreach (var item in inputReconnectionServices)
            {
                item.IsReconnectingChanged += Item_IsReconnectingChanged;
            }

            // Help appears only if inputs are still reconnecting when the period elapses, not
            // merely because they were reconnecting when the timer started.
            additionalHelpTimer.Elapsed += (_,__) => ShowAdditionalHelp = IsReconnecting;
        }

        public ObservableCollection<InputReconnectionService> ReconnectingInputs { get; } = new();

        public bool IsReconnecting
        {
            get => this.isReconnecting;
            private set => Set(ref isReconnecting, value);
        }

        public bool IsStopExecuting
        {
            get => this.isStopExecuting;
            private set => Set(ref isStopExecuting, value);
        }

        public bool ShowAdditionalHelp
        {
            get => this.showAdditionalHelp;
            set => Set(ref showAdditionalHelp, value);
        }

        public bool IsAdditionalHelpMinimized
        {
            get => this.isAdditionalHelpMinimized;
            set => Set(ref isAdditionalHelpMinimized, value);
        }

        public RelayCommand StopCmd => this.stopCmd ??= new(async () =>
        {
            // While this flag is true, the command's CanExecute returns false, so the command
            // cannot start again until the listed inputs have been stopped.
            this.IsStopExecuting = true;

            // Loops over a copy, so the collection may change during the awaits without breaking
            // the enumeration; inputs are stopped one after another, not in parallel.
            foreach (var item in this.ReconnectingInputs.ToList())
            {
                await item.StopInputAsync();
            }

            this.IsStopExecuting = false;
        }, () => !IsStopExecuting);

        public RelayCommand<bool> ToggleAdditionalHelpCmd => this.toggleAdditionalHelpCmd ??= new(b => this.IsAdditionalHelpMinimized = b);

        public void Start()
        {
            foreach (var item in inputReconnectionServices)
            {
                item.StartReconnection();
            }
        }

        void Item_IsReconnectingChanged(object sender, bool e)
        {
            // Keeps the combined state from before this event, so the timer starts only on the
            // false-to-true change and not each time another input begins reconnecting.
            var res = this.IsReconnecting;

            this.IsReconnecting = this.inputReconnectionServices.Any(i => i.IsReconnecting);

            if (this.IsReconnecting && !res)
            {
                this.additionalHelpTimer.Start();
            }
            if (!this.IsReconnecting)
            {
                this.ShowAdditionalHelp = false;
                this.additionalHelpTimer.Stop();
            }


            // Keeps at most one entry per channel: an input that starts reconnecting replaces any
            // entry on the same channel. For example, a second report from channel 2 removes the
            // first entry and adds the new one, leaving a single entry.
            if (e)
            {
                var current = sender as InputReconnectionService;
                // ReconnectingInputs is only changed inside dispatcher calls, both when adding
                // here and when removing in the other branch.
                dispatcher.Invoke(() =>
                {
                    foreach (var item in this.ReconnectingInputs.ToList().Where(i => i.Input.Channel == current.Input.Channel))
                    {
                        this.ReconnectingInputs.Remove(item);
                    }

                    this.ReconnectingInputs.Add(current);
                });
            }
            else
            {
                dispatcher.Invoke(() => ReconnectingInputs.Remove(sender as InputReconnectionService));
            }
        }
    }
}
