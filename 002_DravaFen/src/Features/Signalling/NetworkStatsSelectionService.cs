/*
 * Keeps a network statistics service pointed at the server chosen in the streaming view model. It
 * sets the current selection and starts the service once, then updates only the server address on
 * each SelectedServerChanged.
 */
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Core.Models;
using SymeBex.FenreRia.Services;
using DravaFen.ViewModels;

namespace DravaFen.Features.Signalling
{
    public class NetworkStatsSelectionService
    {
        private readonly NetworkStatsService networkStats;

        public NetworkStatsSelectionService(NetworkStatsService networkStats, SoldeNiaMultiStreamingVM streamingVM)
        {
            networkStats.Server = streamingVM.SelectedServer.Address;
            // The start is not awaited, so the constructor returns before start-up completes.
            networkStats.StartAsync();

            streamingVM.SelectedServerChanged += StreamingVM_SelectedServerChanged;
            this.networkStats = networkStats;
        }

        private void StreamingVM_SelectedServerChanged(object sender, ServerId e)
        {
            networkStats.Server = e.Address;
        }
    }
}
