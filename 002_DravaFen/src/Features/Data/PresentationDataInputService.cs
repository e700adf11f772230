/*
 * Copies the hub senders found by SignalRDataReceivingService into the shared DataIOCollectionVM,
 * so each new sender becomes a communicator the user can select.
 */
using System.Collections.Specialized;

using SoldeNia.WPF.Infrastructure.Communication;
using DravaFen.Services;

namespace DravaFen.Features.Data
{
    public class PresentationDataInputService
    {
        private readonly DataIOCollectionVM dataIOCollection;
        private readonly SignalRDataReceivingService receivingService;

        public PresentationDataInputService(SignalRDataReceivingService receivingService, DataIOCollectionVM dataIOCollection)
        {
            // initialize inputs from the dataReceiver
            receivingService.Senders.CollectionChanged += Senders_CollectionChanged;

            this.receivingService = receivingService;
            this.dataIOCollection = dataIOCollection;
        }

        private void Senders_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Rescans the whole Senders list on every change instead of reading e.NewItems, and
            // adds any sender not yet present. Contains stops duplicates. Removals from Senders
            // are not copied across.
            foreach (var item in receivingService.Senders)
            {
                if (!dataIOCollection.Communicators.Contains(item))
                {
                    dataIOCollection.Add(item);
                }
            }
        }
    }
}
