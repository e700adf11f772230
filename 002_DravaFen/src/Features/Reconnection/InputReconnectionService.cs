/*
 * Reconnects a presentation input after it disconnects. On disconnect, a 15-second timer starts;
 * each tick fetches the presentation sources and finds the streaming channel whose stream key
 * matches the input's channel. If that channel's server address or transmission type differs, the
 * input switches to it and restarts. A connect event, the input stopping, or StopInputAsync stops
 * the polling.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Features.Client;
using DravaFen.Features.Clients;
using DravaFen.ViewModels;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.Features.Reconnection
{
    public class InputReconnectionService : ObservableObject
    {
        private readonly string filename = "/logs/InputReconnectionService.csv";
        private readonly PresentationSourcesService presentationSourcesService;
        /// <summary>
        /// AutoReset keeps the timer ticking until StopReconnection or a matching endpoint stops
        /// it.
        /// </summary>
        private Timer inputTimer = new Timer(TimeSpan.FromSeconds(15).TotalMilliseconds) { AutoReset = true };
        private bool isReconnecting;
        private RelayCommand stopCmd;
        private bool userStopped;

        public InputReconnectionService(PresentationInputVM input, PresentationSourcesService presentationSourcesService)
        {
            Input = input;
            this.presentationSourcesService = presentationSourcesService;
            input.Disconnected += Input_Disconnected;
            input.Connected += Input_Connected;
            input.IsStartedChanged += Input_IsStartedChanged;
            inputTimer.Elapsed += InputTimer_Elapsed;
        }

        public event EventHandler<bool> IsReconnectingChanged;

        public PresentationInputVM Input { get; }

        public bool IsReconnecting
        {
            get => isReconnecting;
            private set
            {
                // Set returns true only when the value changes, so the event is not raised again
                // for the same value.
                if (Set(nameof(IsReconnecting), ref isReconnecting, value)) IsReconnectingChanged?.Invoke(this, value);
            }
        }

        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () => { await StopInputAsync(); }));

        public void StartReconnection()
        {
            // Without a selected presentation and a channel there is nothing to match against, so
            // no polling starts.
            if (Input.SelectedPresentation == null || Input.Channel == null) return;
            inputTimer.Start();
            IsReconnecting = true;
        }

        /// <summary>
        /// Polling stops before the input stops, so a tick cannot restart the input while it is
        /// being stopped.
        /// </summary>
        public async Task StopInputAsync()
        {
            StopReconnection();
            await Input.StopAsync();
        }

        public void StopReconnection()
        {
            inputTimer.Stop();
            IsReconnecting = false;
        }

        private void Input_Connected(object sender, EventArgs e)
        {
            StopReconnection();
        }

        private void Input_Disconnected(object sender, EventArgs e)
        {
            StartReconnection();
        }

        private void Input_IsStartedChanged(object sender, bool? e)
        {
            // The argument is nullable; only an explicit false ends polling, and true or null are
            // ignored.
            if (e != false) return;
            StopReconnection();
        }

        private void Input_UserStopped(object sender, EventArgs e)
        {
            userStopped = true;
        }

        /// <summary>
        /// Each tick fetches the sources and returns early when there are no sources, no channel
        /// with the same stream key, or a matching channel that is not streaming.
        /// </summary>
        private async void InputTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!IsReconnecting)
            {
                return;
            }

            var presentations = await presentationSourcesService.GetPresentationSourcesAsync();

            if (presentations == null || !presentations.Any())
            {
                return;
            }

            // The match uses only the stream key, over the channels of every presentation.
            Channel channel = presentations.SelectMany(c => c.Channels).FirstOrDefault(c => c.Output.StreamKey == Input.Channel?.Output.StreamKey);
            if (channel == null)
            {
                return;
            }

            // A null streaming flag counts as not streaming.
            if (!channel.Output.IsStreaming.GetValueOrDefault())
            {
                return;
            }

            // The endpoint has not changed, so only the timer stops; IsReconnecting is left as it
            // is.
            if (Input.Channel.Output.Server.Address == channel.Output.Server.Address
                && Input.Channel.Output.TransmissionType == channel.Output.TransmissionType)
            {
                inputTimer.Stop();
                return;
            }

            Input.Channel = channel;

            // IsReconnecting is checked again because polling may have been stopped while the
            // sources were being fetched.
            if (!IsReconnecting)
            {
                return;
            }

            await Input.StartAsync(channel.Output.Server.Address,
                channel.Output.StreamKey,
                channel.Output.TransmissionType)
                .ConfigureAwait(false);
        }
    }
}
