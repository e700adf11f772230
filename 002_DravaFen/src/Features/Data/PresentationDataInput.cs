/*
 * Puts hub data for the running presentation into the shared DataIOCollectionVM as a single
 * communicator. When the presentation input starts with data enabled, it registers the output
 * stream key with the hub and adds itself to the collection. On any other start state it
 * unregisters and removes itself. Each ReceiveData payload goes through SendAsync, which raises it
 * as DataReceived text, so subscribers see hub data and locally sent data in the same way.
 */
using GalaSoft.MvvmLight.Ioc;

using Microsoft.AspNetCore.SignalR.Client;

using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.EventLogs;
using DravaFen.ViewModels;

using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Features.Data
{
    [Obfuscation(Exclude = true)]
    public class PresentationDataInput : ISenderReceiver<CommunicationData>
    {
        private string streamKey = string.Empty;
        private readonly HubConnection clientHub;
        private readonly DataIOCollectionVM dataIOCollection;
        private readonly PresentationInputVM input;

        [JsonConstructor]
        public PresentationDataInput()
        {
        }

        [PreferredConstructor]
        public PresentationDataInput(PresentationInputVM input, HubConnection clientHub, DataIOCollectionVM dataIOCollection)
        {
            this.input = input; ;
            this.clientHub = clientHub;
            this.dataIOCollection = dataIOCollection;
            input.IsStartedChanged += Input_IsStartedChanged;

            // Only the payload (Item2) is passed on and the sender part is ignored, so data from
            // all senders arrives through this one communicator.
            _ = this.clientHub.On<Packet>("ReceiveData", async packet =>
              {
                  await SendAsync(packet.Item2);
              });

        }

        public event EventHandler<string>? DataReceived;

        public Task SendAsync(CommunicationData data)
        {
            DataReceived?.Invoke(this, data.ToString());

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Presentation {streamKey}";
        }

        private async void Input_IsStartedChanged(object? sender, bool? e)
        {
            if (e == true && input.SelectedPresentation?.Presentation?.IsDataEnabled == true)
            {
                try
                {
                    // The key is kept so the stop branch unregisters the same key. A stop before
                    // any start unregisters an empty key.
                    streamKey = input.Channel.Output.StreamKey;
                    await clientHub.SendAsync("RegisterDataListener", streamKey);
                    dataIOCollection.Add(this);
                }
                catch (Exception ex)
                {
                    EventLogService.WriteEntry(nameof(PresentationDataInput), ex.ToString(), EventLogEntryType.Information);
                }
            }
            else
            {
                try
                {
                    await clientHub.SendAsync("UnregisterDataListener", streamKey);
                }
                catch { }

                dataIOCollection.Remove(this);
            }
        }
    }
}
