/*
 * Sorts incoming hub data by sender. Each ReceiveData packet goes to a RelaySender keyed by the
 * packet's first item; a new one is created the first time a sender appears and is handed to
 * DataRelayService. Registration with the hub follows the presentation input's start state: the
 * stream key is registered when the input starts with data enabled and unregistered otherwise.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

using GalaSoft.MvvmLight;

using Microsoft.AspNetCore.SignalR.Client;

using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Services;
using DravaFen.ViewModels;

namespace DravaFen.Features.Data
{
    public class SignalRDataReceivingService : ObservableObject
    {
        private readonly HubConnection clientHub;
        private readonly DataRelayService dataOutputService;
        private readonly IDispatcher dispatcher;
        private readonly PresentationInputVM input;
        private string streamKey;

        public ObservableCollection<RelaySender> Senders { get; } = [];

        public SignalRDataReceivingService(PresentationInputVM input, HubConnection clientHub, DataRelayService dataOutputService, IDispatcher dispatcher)
        {
            this.input = input; ;
            this.clientHub = clientHub;
            this.dataOutputService = dataOutputService;
            this.dispatcher = dispatcher;
            input.IsStartedChanged += Input_IsStartedChanged;

            _ = this.clientHub.On<Packet>("ReceiveData", async (packet) =>
            {
                // For example, a first packet from "cam2" finds no RelaySender whose Sender is
                // "cam2" and creates one. Later "cam2" packets reuse it once it is in Senders.
                var selectedSender = Senders.FirstOrDefault((a) => a.Sender == packet.Item1);
                if (selectedSender is null)
                {
                    selectedSender = new RelaySender()
                    {
                        Sender = packet.Item1
                    };

                    // The add to Senders and its change notice run through the dispatcher, while
                    // the relay service gets the new sender directly on the hub callback.
                    dispatcher?.Invoke(() =>
                    {
                        Senders.Add(selectedSender);
                        RaisePropertyChanged(nameof(Senders));
                    });

                    dataOutputService.Add(selectedSender);
                }

                // Every packet is passed to its sender's SendAsync, including the first one that
                // created the sender.
                await selectedSender.SendAsync(packet.Item2);
            });
        }

        private async void Input_IsStartedChanged(object? sender, bool? e)
        {
            if (e == true && input.SelectedPresentation?.Presentation?.IsDataEnabled == true)
            {
                try
                {
                    streamKey = input.Channel.Output.StreamKey;
                    await clientHub.SendAsync("RegisterDataListener", streamKey);
                }
                catch (Exception ex)
                {
                    EventLogService.WriteEntry(nameof(SignalRDataReceivingService), ex.ToString(), EventLogEntryType.Information);
                }
            }
            else
            {
                try
                {
                    await clientHub.SendAsync("UnregisterDataListener", streamKey);
                }
                catch { }
            }
        }
    }
}
