using DravaFen;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Unsorted;

namespace SymeBex.SubCUI.Services
{
    /// <summary>
    /// Holds what the data wizard works on: the data I/O collection it adds to, the relay the new
    /// communicators feed, and the direction ("Input" or "Output") it is for.
    /// </summary>
    public class DataWizardService
    {
        public DataWizardService(DataIOCollectionVM collection, DataRelayService relayService, string direction)
        {
            Collection = collection ?? throw new ArgumentNullException(nameof(collection));
            RelayService = relayService;
            Direction = direction;
        }

        public DataIOCollectionVM Collection { get; }

        public string Direction { get; }

        public DataRelayService RelayService { get; }
    }
}
