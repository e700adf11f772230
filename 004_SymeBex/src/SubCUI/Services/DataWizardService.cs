using DravaFen;
using GalaSoft.MvvmLight.CommandWpf;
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
        private RelayCommand<Tuple<Type, string, ICommunicator>> addCmd;

        public DataWizardService(DataIOCollectionVM collection, DataRelayService relayService, string direction)
        {
            Collection = collection ?? throw new ArgumentNullException(nameof(collection));
            RelayService = relayService;
            Direction = direction;
        }

        public DataIOCollectionVM Collection { get; }

        public string Direction { get; }

        public DataRelayService RelayService { get; }

        /// <summary>
        /// The name given to the new communicator.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Where the new communicator connects, by part ("IP", "Port", "PortDescription", "BaudRate").
        /// </summary>
        public CommunicatorAddress Address { get; } = new();

        /// <summary>
        /// Creates the communicator of the kind chosen (a DataSelectionVM's Selected) and adds it
        /// to the collection.
        /// </summary>
        public RelayCommand<Tuple<Type, string, ICommunicator>> AddCmd => addCmd ??= new(async selected => await AddAsync(selected));

        public Task<ICommunicator> AddAsync(Tuple<Type, string, ICommunicator> selected) => Collection.AddAsync(selected.Item1, Name, Address);
    }
}
