using System;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// The sensor data sources (and outputs) the program has: each one added is also handed to
    /// the relay service, so its data reaches everything listening there. Lists pick a source by
    /// its name (ToString).
    /// </summary>
    public class DataIOCollectionVM : ObservableObject, ISetting, IId
    {
        private readonly DataRelayService relayService;
        private string dataHeader = string.Empty;
        private string hintText = string.Empty;

        [JsonConstructor]
        public DataIOCollectionVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public DataIOCollectionVM(DataRelayService relayService, int id) : this(id)
        {
            this.relayService = relayService;
        }

        /// <summary>
        /// Raised once the saved settings have been taken over.
        /// </summary>
        public event EventHandler SettingsApplied;

        [JsonIgnore]
        public ObservableCollection<ISenderReceiver<CommunicationData>> Communicators { get; } = new();

        [JsonIgnore]
        public string DataHeader
        {
            get => dataHeader;
            set => Set(ref dataHeader, value);
        }

        [JsonIgnore]
        public string HintText
        {
            get => hintText;
            set => Set(ref hintText, value);
        }

        [PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// Adds the source, once, and relays its data.
        /// </summary>
        public void Add(ISenderReceiver<CommunicationData> communicator)
        {
            if (communicator == null || Communicators.Contains(communicator))
            {
                return;
            }

            Communicators.Add(communicator);
            relayService?.Add(communicator);
        }

        public void Remove(ISenderReceiver<CommunicationData> communicator) => Communicators.Remove(communicator);

        public Task ApplySettingsAsync(object clone)
        {
            SettingsApplied?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}
