/*
 * Starts and stops the shared hub connection when the presentation input starts or the
 * multistreaming output starts streaming. This happens only when the presentation involved has
 * data enabled. A start is attempted only from the Disconnected state, so a start signal while the
 * hub is connecting or connected does nothing. A false signal from either side stops the hub, even
 * if the other side is still running.
 */
using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.ViewModels;

namespace DravaFen.Features.DataRouting
{
    public class HubConnectionService
    {
        private readonly HubConnection hub;
        private readonly PresentationInputVM input;
        private readonly SoldeNiaMultiStreamingVM output;

        public HubConnectionService(PresentationInputVM input, HubConnection hub, SoldeNiaMultiStreamingVM output)
        {
            this.input = input; ;
            this.hub = hub;
            this.output = output;
            input.IsStartedChanged += Input_IsStartedChanged;
            output.IsStreamingChanged += Output_IsStartedChanged;
        }

        private async void Input_IsStartedChanged(object? sender, bool? e)
        {
            if (input.SelectedPresentation is null || input.SelectedPresentation.Presentation.IsDataEnabled == false)
            {
                return;
            }

            // A null value (unknown state) neither starts nor stops the hub.
            if (e == true && hub.State == HubConnectionState.Disconnected)
            {
                await StartHubAsync();
            }
            else if (e == false)
            {
                // Stop runs without a state check, so it is called even when the hub is already
                // disconnected.
                await hub.StopAsync();
            }
        }

        private async void Output_IsStartedChanged(object? sender, bool? e)
        {
            if (output.Presentation is null || output.Presentation.IsDataEnabled == false)
            {
                return;
            }

            if (e == true && hub.State == HubConnectionState.Disconnected)
            {
                await StartHubAsync();
            }
            else if (e == false)
            {
                await hub.StopAsync();
            }
        }

        /// <summary>
        /// A hub that cannot be reached stays Disconnected and can be started on the next change;
        /// thrown out of the async void handlers it would end the program.
        /// </summary>
        private async Task StartHubAsync()
        {
            try
            {
                await hub.StartAsync();
            }
            catch (System.Exception)
            {
            }
        }
    }
}
