/*
 * Drives the connection to an edge server. ConnectAsync sets IsConnected to null while connecting
 * and asks EdgeSourcesService to connect. On success it starts network stats and stores the parsed
 * IP in the shared EdgeServerModel. Later IsConnectedChanged events from the service update
 * IsConnected through the dispatcher and show a warning on disconnect. ApplySettingsAsync restores
 * Address and IsAutoReconnect from a deserialized clone and reconnects if that clone was
 * connected.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Toasts;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    [Obfuscation(Exclude = true)]
    public class EdgeServerVM : ObservableObject, ISetting, IId
    {
        private readonly IDispatcher dispatcher;
        private readonly EdgeSourcesService edgeSourcesService;
        private readonly EdgeServerModel model;
        private readonly ToasterService toastService;
        private string address;
        private RelayCommand connectCmd;
        private RelayCommand disconnectCmd;
        private bool isAutoReconnect = true;
        /// <summary>
        /// ConnectAsync uses null as the state between starting an attempt and learning its result.
        /// </summary>
        private bool? isConnected = false;
        private NetworkStatsService networkStatsService;
        private RelayCommand refreshCmd;

        /// <summary>
        /// This constructor is used when loading settings; the instance has no services and only
        /// carries values for ApplySettingsAsync.
        /// </summary>
        [JsonConstructor]
        public EdgeServerVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public EdgeServerVM(int id, EdgeSourcesService edgeSourcesService, IDispatcher dispatcher,
            ToasterService toastService, EdgeServerModel model)
            : this(id)
        {
            // Server starts empty and is set to Address on each connect attempt.
            networkStatsService = new NetworkStatsService { Server = string.Empty };
            this.edgeSourcesService = edgeSourcesService;
            this.dispatcher = dispatcher;
            this.toastService = toastService;
            this.model = model;

            edgeSourcesService.IsConnectedChanged += EdgeSourcesService_IsConnectedChanged;
        }

        public string Address
        {
            get => address;
            set => Set(ref address, value);
        }

        [JsonIgnore]
        public RelayCommand ConnectCmd => connectCmd ??= new RelayCommand(async () => await ConnectAsync(),
            () => !string.IsNullOrEmpty(Address));

        [JsonIgnore]
        public RelayCommand DisconnectCmd =>
            disconnectCmd ??= new RelayCommand(async () => await DisconnectAsync());

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsAutoReconnect
        {
            get => isAutoReconnect;
            set => Set(ref isAutoReconnect, value);
        }

        public bool? IsConnected
        {
            get => isConnected;
            set => Set(ref isConnected, value);
        }

        [JsonIgnore]
        public NetworkStatsService NetworkStatsService
        {
            get => networkStatsService;
            private set => Set(ref networkStatsService, value);
        }

        [JsonIgnore]
        public RelayCommand RefreshCmd => refreshCmd ??= new RelayCommand(async () => await RefreshAsync());

        /// <summary>
        /// This is the same collection the service updates, so no copying or forwarding is needed.
        /// </summary>
        [JsonIgnore] public ObservableCollection<EdgeSource> Sources => edgeSourcesService.EdgeSources;

        public Task ApplySettingsAsync(object clone)
        {
            if (clone is not EdgeServerVM other) return Task.CompletedTask;

            Address = other.Address;
            IsAutoReconnect = other.IsAutoReconnect;

            // GetValueOrDefault treats a saved null as false. The connect is started without
            // awaiting, so loading settings does not wait on the network.
            if (other.IsConnected.GetValueOrDefault())
                _ = ConnectAsync();

            return Task.CompletedTask;
        }

        private async Task ConnectAsync()
        {
            // Without a toast service nothing can be reported, so the attempt is only logged and
            // IsConnected is left unchanged.
            if (toastService == null)
            {
                EventLogService.WriteEntry(nameof(EdgeServerVM), "toastService was null", EventLogEntryType.Information, 2);
                return;
            }

            IsConnected = null;
            if (networkStatsService == null)
            {
                EventLogService.WriteEntry(nameof(EdgeServerVM), "networkStatsService was null", EventLogEntryType.Information, 1);
                toastService.ShowError("Failed to connect to edge server. NetworkStatsService was null");
                return;
            }

            networkStatsService.Server = Address;

            if (edgeSourcesService == null)
            {
                EventLogService.WriteEntry(nameof(EdgeServerVM), "edgeSourcesService was null", EventLogEntryType.Information, 1);
                toastService.ShowError("Failed to connect to edge server. EdgeSourcesService was null");
                return;
            }

            // The service catches start failures itself, so a failure shows up here as IsConnected
            // being false rather than as an exception.
            await edgeSourcesService.ConnectAsync(Address, IsAutoReconnect);
            if (!edgeSourcesService.IsConnected)
            {
                IsConnected = false;
                toastService.ShowError("Failed to connect to edge server.");
                return;
            }

            IsConnected = true;

            if (string.IsNullOrEmpty(Address))
            {
                EventLogService.WriteEntry(nameof(EdgeServerVM), "Address was null", EventLogEntryType.Information, 1);
                toastService.ShowError("Failed to connect to edge server. Address was null");
                return;
            }

            if (!IPAddress.TryParse(Address, out var address) && Address.IndexOf(':') >= 0)
                IPAddress.TryParse(Address.Substring(0, Address.IndexOf(':')), out address);

            if (model == null)
            {
                EventLogService.WriteEntry(nameof(EdgeServerVM), "model was null", EventLogEntryType.Information, 1);
                toastService.ShowError("Failed to connect to edge server. Model was null");
                return;
            }

            model.Address = address;
            networkStatsService.StartAsync();
        }

        private async Task DisconnectAsync()
        {
            await edgeSourcesService.DisconnectAsync();
            networkStatsService.Stop();
        }

        /// <summary>
        /// The service raises this on every change of its state, including hub reconnects and
        /// closes. The update runs on the dispatcher, and only false shows a warning.
        /// </summary>
        private void EdgeSourcesService_IsConnectedChanged(object sender, bool e)
        {
            dispatcher.Invoke(() =>
            {
                IsConnected = e;
                if (!e) toastService.ShowWarning("Disconnected from edge server.");
            });
        }

        private async Task RefreshAsync()
        {
            await edgeSourcesService.RefreshAsync();
        }
    }
}
