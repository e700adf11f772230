using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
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
        /// The sources added through <see cref="AddAsync"/>, kept between runs.
        /// </summary>
        public List<DataInputSetting> Inputs { get; set; } = new();

        /// <summary>
        /// Creates the named communicator of <paramref name="type"/> on the address, adds it and
        /// connects it.
        /// </summary>
        public async Task<ICommunicator> AddAsync(Type type, string name, CommunicatorAddress address)
        {
            int.TryParse(address["Port"], out var port);
            ICommunicator communicator = type == typeof(NamedTCPCommunicator)
                ? new NamedTCPCommunicator(name) { Address = new EthernetAddress(IPAddress.TryParse(address["IP"], out var ip) ? ip : null, port, name) }
                : type == typeof(NamedSerialCommunicator)
                    ? new NamedSerialCommunicator(name) { Address = new SerialAddress(address["PortDescription"], int.TryParse(address["BaudRate"], out var baud) ? baud : 9600) }
                    : (ICommunicator)Activator.CreateInstance(type, name, port);
            var setting = new DataInputSetting { Type = type.FullName, Name = name, Communicator = communicator };
            foreach (var part in address)
            {
                setting.Address[part.Key] = part.Value;
            }

            Inputs.Add(setting);
            Add(communicator);
            await communicator.ConnectAsync();
            return communicator;
        }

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

        public void Remove(ISenderReceiver<CommunicationData> communicator)
        {
            Communicators.Remove(communicator);
            Inputs.RemoveAll(i => i.Communicator == communicator);
        }

        /// <summary>
        /// Creates again the sources that the saved copy keeps.
        /// </summary>
        public async Task ApplySettingsAsync(object clone)
        {
            foreach (var input in ((DataIOCollectionVM)clone).Inputs)
            {
                await AddAsync(Type.GetType(input.Type), input.Name, input.Address);
            }

            SettingsApplied?.Invoke(this, EventArgs.Empty);
        }
    }
}
