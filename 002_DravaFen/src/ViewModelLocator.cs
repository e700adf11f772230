/*
 * Holds the application's shared services and view models and exposes them as bindable properties;
 * most setters go through ObservableObject.Set, so bound views are notified when an instance is
 * replaced. The constructor captures the process-wide SimpleIoc container and then calls Start.
 * ConfigureClientHub builds a SignalR client connection for the current deployment environment and
 * registers it in the container, then creates the hub and connection services from that container
 * in dependency order. ConfigureProfiles opens the JSON profile store, recreating it from scratch
 * if opening fails, and builds the profile service sized by the SKU's channel count. After a
 * successful activation, ActivationService_Activated queues a progress entry that depends on
 * IsConnectedToHub.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using GalaSoft.MvvmLight;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Entities;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Hub;
using SoldeNia.Core.Features.Versioning;
using SoldeNia.Nexus;
using SoldeNia.Standard.Inspections.Services;
using SoldeNia.Standard.Models;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Infrastructure.Overlays;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features;
using DravaFen.Features.AudioInput;
using DravaFen.Features.Cloud;
using DravaFen.Features.Data;
using DravaFen.Features.Edge;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Eventing;
using DravaFen.Features.Grid;
using DravaFen.Features.Hub;
using DravaFen.Features.Inspector;
using DravaFen.Features.Location;
using DravaFen.Features.MSAL;
using DravaFen.Features.Nexus;
using DravaFen.Features.Profiles;
using DravaFen.Features.Rayfin;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using DravaFen.Features.SettingsWindow;
using DravaFen.Features.Stills;
using DravaFen.Helpers;
using DravaFen.Models;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.DVR.Features.Encoding;
using SymeBex.Services;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using SymeBex.SubCUI.Services;
using SymeBex.SubCUI.ViewModels;
using SymeBex.ViewModels;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        /// <summary>
        /// Shared dependency container, fixed in the constructor; the Configure methods register
        /// instances in it and create services from it.
        /// </summary>
        private readonly SimpleIoc ioc;
        private AccessCodeService accessCodeService;
        private ActivationService activationService;
        private SoldeNiaRecorder anomalyRecorder;
        private FenreRiaSource audioInput;
        private AudioInputVM audioInputVM;
        private InspectorAudioService audioService;
        private ClientHubConnectionService clientHubConnectionService;
        private CompositeTimeSource compositeTimeSource;
        private DataIOCollectionVM dataIOCollectionVM;
        private DataLogger dataLogger;
        private DataLoggingService dataLoggingService;
        private DataLoggingVM dataLoggingVM;
        private PathParsingService dataPathParsingService;
        private DataRoutingService dataRoutingService;
        private DataRoutingVM dataRoutingVM;
        private DataSelectionVM dataSelectionVM;
        private DataTimeSourceVM dataTimeSourceVM;
        private DataWizardService dataWizardService;
        private InspectionFilePickingService dialogFilePickingService;
        private ProjectPlanVM divePlanVM;
        private EdgeServerModel edgeServerModel;
        private EdgeServerVM edgeServerVM;
        private EdgeSourcesService edgeSourcesService;
        private EventCreationVM eventCreationVM;
        private EventFilteringVM eventFilteringVM;
        private ProjectDirectoryVM projectDirectoryVM;
        private SoldeNia.WPF.Features.Eventing.ViewModels.EventsVM eventsVM;
        private FolderPickingService folderPickingService;
        private GlobalSettingsVM globalSettings;
        private GridService gridService;
        private GridVM gridVM;
        /// <summary>
        /// Backs HasStartedLoggingIn; starts false, and only this class can change it because the
        /// property setter is private.
        /// </summary>
        private bool hasStartedLoggingIn;
        private DataRelayService dataRelayService;
        private InspectorService inspectorService;
        private LicenseService licenseService;
        private LocationService locationService;
        private MultiChannelEdgeOutputVM multiChannelEdgeOutputVM;
        private MultiInputReconnectionService multiInputReconnectionService;
        private MultiRayfinControlVM multiRayfinControlVM;
        private MultiRayfinRecordingVM multiRayfinRecordingVM;
        private MultiRayfinStillVM multiRayfinStillVM;
        private MultiWhiteBalanceVM multiWhiteBalanceVM;
        private OnvifCameraService onvifCameraService;
        private DataSelectionVM outputDataSelectionVM;
        private TransitionerService overlaysTransitioner;
        private PictureTakingVM pictureTakingVM;
        /// <summary>
        /// ConcurrentBag lets several threads add items without locking, but it keeps no order, so
        /// code must not rely on the order in which services come back out.
        /// </summary>
        private ConcurrentBag<PathService> picturePathServices = new ConcurrentBag<PathService>();
        /// <summary>
        /// Each tuple keeps a picture path view model, its picture-taking view model and its
        /// preview together, so the three stay paired when the bag is enumerated.
        /// </summary>
        private ConcurrentBag<(PicturePathVM, PictureTakingVM, PreviewVM)> pictureVMs = new ConcurrentBag<(PicturePathVM, PictureTakingVM, PreviewVM)>();
        private PriorityVideoService priorityVideoService;
        private ProgressService progressService;
        private ProxyVM proxyVM;
        private RayfinControlVM rayfinControl;
        private RayfinDetectionService rayfinDetectionService;
        private ConcurrentBag<RDIService> rdiServices = new ConcurrentBag<RDIService>();
        private ConcurrentBag<SoldeNiaRecorder> recorders = new ConcurrentBag<SoldeNiaRecorder>();
        private ConcurrentBag<SoldeNiaRecorderVM> recordingVMs = new ConcurrentBag<SoldeNiaRecorderVM>();
        private TimedSettingsService settingsService;
        private SettingsWindowService settingsWindowService;
        private SignInVM signInVM;
        private SKUVM skuVM;
        private StreamLogInService streamLoginService;
        private StreamTransitionerService streamTransitionerService;
        private ITimeSourceService timeSource;
        private TimeSourceVM timeSourceVM;
        private SubCUDPListener udpListener;
        private ValidationService validationService;
        private VideoScalingService videoScalingService;
        private ShowProjectHeaderOverlayVM projectHeaderOverlayVM;

        public ViewModelLocator()
        {
            // Assigned before Start runs so the readonly container field is already non-null
            // during it; readonly means this is the only place it can be set.
            ioc = SimpleIoc.Default;

            Start();
        }
        private ConcurrentBag<SoldeNiaWriter> blackboxWriters = new ConcurrentBag<SoldeNiaWriter>();
        /// <summary>
        /// A plain List, unlike the neighbouring bags, so it is not safe to add to from several
        /// threads at once.
        /// </summary>
        private List<SoldeNiaRecorder> clipRecorders = new List<SoldeNiaRecorder>();
        /// <summary>
        /// Created eagerly with the locator, so it exists before any code that runs later in the
        /// constructor.
        /// </summary>
        private CompositeNexusTimeSource compositeNexusTimeSource = new CompositeNexusTimeSource();
        // The DVR layout's channels, and the preview it shows large (none chosen yet).
        private readonly System.Collections.ObjectModel.ObservableCollection<DvrVideo> dvrVideoVMs = new();
        private PreviewVM dvrVideoSource;

        /// <summary>
        /// Starts true so that IsInitializing reads as initializing from construction onward; only
        /// the private setter can clear it.
        /// </summary>
        private bool isInitializing = true;

        private ConcurrentBag<NexusTCPServer> nexusTCPServers = new ConcurrentBag<NexusTCPServer>();

        private ConcurrentBag<SCIPathSourceService> pathSourceServices = new ConcurrentBag<SCIPathSourceService>();

        private ConcurrentBag<SnapPreviewVM> snapItemVMs = new ConcurrentBag<SnapPreviewVM>();

        private ConcurrentBag<DravaFen.Features.Edge.EdgeSource> edgeSources = new ConcurrentBag<DravaFen.Features.Edge.EdgeSource>();

        private ConcurrentBag<SoldeNiaWriter> soldeNiaWriters = new ConcurrentBag<SoldeNiaWriter>();

        private ConcurrentBag<RecordingDirectorySyncService> syncServices = new ConcurrentBag<RecordingDirectorySyncService>();

        /// <summary>
        /// The list object itself never changes because there is no setter, but its contents can be
        /// changed by any caller, and changes raise no notification.
        /// </summary>
        public List<RTSPConnectionService> RTSPConnectionServices { get; } = new List<RTSPConnectionService>();

        #region DravaFen ViewModels

        public AccessCodeService AccessCodeService
        {
            get { return accessCodeService; }
            // Set compares the new value with the field and raises PropertyChanged only when they
            // differ, so assigning the same instance again does not notify the UI.
            set { Set(ref accessCodeService, value); }
        }

        public ShowProjectHeaderOverlayVM ProjectHeaderOverlayVM
        {
            get
            {
                return projectHeaderOverlayVM;
            }

            private set { Set(ref projectHeaderOverlayVM, value); }
        }

        public ActivationService ActivationService
        {
            get
            {
                return activationService;
            }

            private set { Set(ref activationService, value); }
        }

        /// <summary>
        /// Plain auto-property with no change notification, so a view bound to it before it is
        /// assigned will not update when the value arrives.
        /// </summary>
        public ApplicationInfo AppInfo { get; private set; }

        public AudioInputVM AudioInputVM
        {
            get
            {
                return audioInputVM;
            }

            private set { Set(ref audioInputVM, value); }
        }

        public ClientHubConnectionService ClientHubConnectionService
        {
            get { return clientHubConnectionService; }
            private set { Set(ref clientHubConnectionService, value); }
        }

        public DataIOCollectionVM DataIOCollectionVM
        {
            get { return dataIOCollectionVM; }
            private set { Set(ref dataIOCollectionVM, value); }
        }

        public DataLoggingVM DataLoggingVM
        {
            get
            {
                return dataLoggingVM;
            }

            set { Set(ref dataLoggingVM, value); }
        }

        public DataRelayService DataRelayService
        {
            get
            {
                return dataRelayService;
            }
            private set { Set(ref dataRelayService, value); }
        }

        public DataRoutingService DataRoutingService
        {
            get { return dataRoutingService; }
            private set { Set(ref dataRoutingService, value); }
        }

        public DataRoutingVM DataRoutingVM
        {
            get { return dataRoutingVM; }
            private set
            {
                Set(ref dataRoutingVM, value);
            }
        }

        public DataSelectionVM DataSelectionVM
        {
            get
            {
                return dataSelectionVM;
            }

            private set { Set(ref dataSelectionVM, value); }
        }

        public DataTimeSourceVM DataTimeSourceVM
        {
            get
            {
                return dataTimeSourceVM;
            }

            private set { Set(ref dataTimeSourceVM, value); }
        }

        public DataWizardService DataWizardService
        {
            get { return dataWizardService; }
            private set { Set(ref dataWizardService, value); }
        }

        public InspectionFilePickingService DialogFilePickingService
        {
            get { return dialogFilePickingService; }
            private set
            {
                Set(ref dialogFilePickingService, value);
            }
        }

        public ProjectPlanVM DivePlanVM
        {
            get
            {
                return divePlanVM;
            }
            private set { Set(ref divePlanVM, value); }
        }

        public EdgeServerVM EdgeServerVM
        {
            get { return edgeServerVM; }
            private set
            {
                Set(ref edgeServerVM, value);
            }
        }

        /// <summary>
        /// No notification either; ConfigureClientHub reads DeploymentEnvironment from this
        /// service, so it must be set before the hub is configured.
        /// </summary>
        public EnvironmentService EnvironmentService { get; private set; }

        public EventCreationVM EventCreationVM
        {
            get
            {
                return eventCreationVM;
            }
            private set { Set(ref eventCreationVM, value); }
        }

        public EventFilteringVM EventFilteringVM
        {
            get { return eventFilteringVM; }
            private set { Set(ref eventFilteringVM, value); }
        }

        public ProjectDirectoryVM ProjectDirectoryVM
        {
            get
            {
                return projectDirectoryVM;
            }
            private set { Set(ref projectDirectoryVM, value); }
        }

        public SoldeNia.WPF.Features.Eventing.ViewModels.EventsVM EventsVM
        {
            get { return eventsVM; }
            private set { Set(ref eventsVM, value); }
        }

        public FolderPickingService FolderPickingService
        {
            get { return folderPickingService; }
            private set
            {
                Set(ref folderPickingService, value);
            }
        }

        public GlobalSettingsVM GlobalSettingsVM
        {
            get
            {
                return globalSettings;
            }
            private set { Set(ref globalSettings, value); }
        }

        public GridService GridService
        {
            get { return gridService; }
            private set
            {
                Set(ref gridService, value);
            }
        }

        public GridVM GridVM
        {
            get
            {
                return gridVM;
            }
            private set { Set(ref gridVM, value); }
        }

        /// <summary>
        /// Private setter: views can bind to this flag, but only the locator changes it.
        /// </summary>
        public bool HasStartedLoggingIn
        {
            get
            {
                return hasStartedLoggingIn;
            }

            private set { Set(ref hasStartedLoggingIn, value); }
        }

        public InspectorService InspectorService
        {
            get
            {
                return inspectorService;
            }

            set { Set(ref inspectorService, value); }
        }

        /// <summary>
        /// Raises no PropertyChanged; the progress condition queued in ActivationService_Activated
        /// reads it directly whenever that condition is called, so it still sees updates.
        /// </summary>
        public bool IsConnectedToHub { get; private set; }

        public bool IsInitializing
        {
            get { return isInitializing; }
            // Private setter, so views can watch the initializing state but cannot change it.
            private set { Set(ref isInitializing, value); }
        }

        public LicenseService LicenseService
        {
            get { return licenseService; }
            set { Set(ref licenseService, value); }
        }

        public LocationService LocationService
        {
            get
            {
                return locationService;
            }
            private set { Set(ref locationService, value); }
        }

        public SoldeNia.Core.Features.MAPI.MAPIService ManagementService { get; private set; }

        public MultiChannelEdgeOutputVM MultiChannelEdgeOutputVM
        {
            get { return multiChannelEdgeOutputVM; }
            set
            {
                Set(ref multiChannelEdgeOutputVM, value);
            }
        }

        public MultiInputReconnectionService MultiInputReconnectionService
        {
            get { return multiInputReconnectionService; }
            private set
            {
                Set(ref multiInputReconnectionService, value);
            }
        }

        public MultiRayfinControlVM MultiRayfinControlVM
        {
            get { return multiRayfinControlVM; }
            private set { Set(ref multiRayfinControlVM, value); }
        }

        public MultiRayfinRecordingVM MultiRayfinRecordingVM
        {
            get { return multiRayfinRecordingVM; }
            private set
            {
                Set(ref multiRayfinRecordingVM, value);
            }
        }

        public MultiRayfinStillVM MultiRayfinStillVM
        {
            get { return multiRayfinStillVM; }
            private set { Set(ref multiRayfinStillVM, value); }
        }

        public MultiWhiteBalanceVM MultiWhiteBalanceVM
        {
            get { return multiWhiteBalanceVM; }
            private set { Set(ref multiWhiteBalanceVM, value); }
        }

        public OnvifCameraService OnvifCameraService
        {
            get
            {
                return onvifCameraService;
            }

            private set { Set(ref onvifCameraService, value); }
        }

        public DataSelectionVM OutputDataSelectionVM
        {
            get { return outputDataSelectionVM; }
            private set
            {
                Set(ref outputDataSelectionVM, value);
            }
        }

        public TransitionerService OverlaysTransitioner
        {
            get
            {
                return overlaysTransitioner;
            }

            set { Set(ref overlaysTransitioner, value); }
        }

        public PriorityVideoService PriorityVideoService
        {
            get { return priorityVideoService; }
            private set
            {
                Set(ref priorityVideoService, value);
            }
        }

        public ProgressService ProgressService
        {
            get
            {
                return progressService;
            }
            private set { Set(ref progressService, value); }
        }

        /// <summary>
        /// Resolved lazily: the first read fetches ProxyVM from the container and caches it in the
        /// field, and later reads return the cached instance. There is no setter and no
        /// PropertyChanged, so bindings see whatever the first read produced.
        /// </summary>
        public ProxyVM ProxyVM { get { return proxyVM ?? (proxyVM = ioc.GetInstance<ProxyVM>()); } }

        public RayfinDetectionService RayfinDetectionService
        {
            get { return rayfinDetectionService; }
            private set
            {
                Set(ref rayfinDetectionService, value);
            }
        }

        /// <summary>
        /// These three auto-properties have private setters and raise no change notification when
        /// assigned.
        /// </summary>
        public RayfinRentalAssets RayfinRentalAssets { get; private set; }
        public RayfinUpdateVM RayfinUpdateVM { get; private set; }
        public RayfinRomService RomService { get; private set; }

        public SettingsWindowService SettingsWindowService
        {
            get { return settingsWindowService; }
            set
            {
                Set(ref settingsWindowService, value);
            }
        }

        public SignInVM SignInVM
        {
            get { return signInVM; }
            set
            {
                Set(ref signInVM, value);
            }
        }

        public SKUVM SKUVM
        {
            get { return skuVM; }
            set
            {
                Set(ref skuVM, value);
            }
        }

        public StreamFunctionsService StreamFunctionsService { get; private set; }

        public StreamLogInService StreamLoginService
        {
            get { return streamLoginService; }
            private set
            {
                Set(ref streamLoginService, value);
            }
        }

        public StreamTransitionerService StreamTransitionerService
        {
            get
            {
                return streamTransitionerService;
            }
            set { Set(ref streamTransitionerService, value); }
        }

        public TimeSourceVM TimeSourceVM
        {
            get { return timeSourceVM; }
            private set { Set(ref timeSourceVM, value); }
        }

        public SoldeNia.WPF.Infrastructure.Versioning.UpdateService UpdateService { get; private set; }

        public ValidationService ValidationService
        {
            get { return validationService; }
            private set
            {
                Set(ref validationService, value);
            }
        }

        #endregion DravaFen ViewModels

        /// <summary>
        /// Activation handler; when the result is not successful nothing happens, so the
        /// must-stream message and the progress entry are left as they were.
        /// </summary>
        private void ActivationService_Activated(object sender, ActivationResult e)
        {

            if (e.IsSuccess)
            {
                // Activation succeeded, so the prompt shown while that message flag is set is
                // turned off.
                GlobalSettingsVM.ShowMustStreamMessage = false;

                // The progress entry pairs a condition with a message. The lambda reads
                // IsConnectedToHub each time it is called rather than copying the value at
                // activation, so the result changes once the hub connection state changes.
                ProgressService.Add(new Tuple<Func<bool>, string>(() => { return IsConnectedToHub; }, "Connecting for the first time..."));
            }
        }

        private void ConfigureClientHub()
        {
            // The environment name from EnvironmentService is inserted into the host part of the
            // hub address. EnvironmentService must already be set, or this line throws a
            // NullReferenceException.
            string serverUrl = "https://appclienthub" + EnvironmentHelpers.EnvironmentToString(EnvironmentService.DeploymentEnvironment) + ".example/ClientHub";
            // Automatic reconnection is driven by the supplied retry policy, which SignalR asks
            // for the delay before each reconnect attempt.
            var clientHub = new HubConnectionBuilder()
                .WithUrl(serverUrl)
                .WithAutomaticReconnect(new SoldeNia.Core.Models.ForeverRetryPolicy())
                .Build();

            // The client treats the connection as lost if nothing arrives from the server for 60
            // seconds, and it sends a keep-alive every 2 seconds so the server sees it as active;
            // SignalR recommends a client timeout of at least twice the server's keep-alive
            // interval.
            clientHub.ServerTimeout = TimeSpan.FromSeconds(60);
            clientHub.KeepAliveInterval = TimeSpan.FromSeconds(2);

            // The factory always returns this one connection object, so every resolution shares
            // the same hub connection. It is registered before HubService is created so the
            // container can supply it at that point.
            ioc.Register(() => clientHub);

            // HubService is created and then registered as a single instance, so
            // ClientHubConnectionService, created next, can get it from the container.
            HubService hub = ioc.CreateInstance<HubService>();
            ioc.Register(() => hub);

            ClientHubConnectionService = ioc.CreateInstance<ClientHubConnectionService>();
            // Registered under the connection-service interface. The factory reads the property
            // each time it runs, so it returns whatever instance the property holds at resolution
            // time.
            ioc.Register<SymeBex.FenreRia.Interfaces.IConnectionService>(() => ClientHubConnectionService);
        }

        private void ConfigureProfiles()
        {
            // Declared outside the try block because either the first or the fallback construction
            // assigns it.
            SoldeNia.WPF.Infrastructure.Settings.AutoIncrementCRUD<Profile> crud;

            // Built by string concatenation, so it depends on BaseDirectory ending with a
            // directory separator; the relative part uses Windows backslashes.
            FileInfo file = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + @"Settings\profiles.json");

            // If opening the store throws for any reason, such as an unreadable JSON file, the
            // catch deletes the file and starts with an empty store, which discards every saved
            // profile.
            try
            {
                crud = new SoldeNia.WPF.Infrastructure.Settings.AutoIncrementCRUD<Profile>(file);
            }
            catch
            {
                // File.Delete does not throw when the file is missing, so this also works when the
                // failure was not caused by an existing file.
                File.Delete(file.FullName);

                // The second attempt has no guard; if it also throws, the exception leaves
                // ConfigureProfiles and nothing after it is registered.
                crud = new SoldeNia.WPF.Infrastructure.Settings.AutoIncrementCRUD<Profile>(file);
            }

            // Logs which profiles file was opened, at Information level with entry id 2, after a
            // recreation as well.
            SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry("ConfigureProfiles", "Opening profiles: " + file.FullName, System.Diagnostics.EventLogEntryType.Information, 2);

            // The store is registered before ProfileService is created so it is available from the
            // container at that point.
            ioc.Register(() => crud);

            // The channel count from SKUVM is passed when the service is created. SKUVM must be
            // assigned before this method runs, or reading NumberOfChannels throws a
            // NullReferenceException.
            ProfileService profileService = ioc.CreateInstance<ProfileService>(SKUVM.NumberOfChannels);
            ioc.Register(() => profileService);

            // The controller is created with the "clienthub" argument, and the returned instance
            // is not stored by the locator.
            ioc.CreateInstance<ProfileController>("clienthub");

        }
    }
}
