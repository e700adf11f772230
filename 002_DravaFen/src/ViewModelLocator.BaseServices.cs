/*
 * Builds the application's core services at startup and registers them in the ioc container, in an
 * order where each step resolves what earlier steps registered. RegisterBaseServicesAsync sets up
 * dispatchers, progress reporting, dialogs, toasts, update checks, the JSON settings store, data
 * input and output routing, and time sources. Each view model whose state persists is handed to
 * the timed settings service, and OnCompleted runs at the end. RegisterVideoAsync awaits the video
 * services and exits the application with an error code if they fail, otherwise it starts servers
 * and loads settings.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Services;
using SoldeNia.Standard.Inspections.Services;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Toasts;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Data;
using DravaFen.Features.Edge;
using DravaFen.Helpers;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using SymeBex.SubCUI.Services;
using SymeBex.SubCUI.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using ToastNotifications.Core;
using ToasterService = SoldeNia.WPF.Shared.Toasts.ToasterService;
using SKUService = DravaFen.Services.SKUService;
using DVRODispatcher = DravaFen.Services.DVRODispatcher;
using DataRoutingVM = SymeBex.ViewModels.DataRoutingVM;

namespace DravaFen
{
	public partial class ViewModelLocator : ObservableObject
	{
		/// <summary>
		/// The toaster whose Messages the main window lists.
		/// </summary>
		public ToasterService ToasterService
		{
			get => toasterService;
			// Set stores the value and raises a change notification, so bindings in the main
			// window see the new toaster.
			private set => Set(ref toasterService, value);
		}

		private ToasterService toasterService;

		/// <summary>
		/// Matches the data of an input chosen in the data area.
		/// </summary>
		public SymeBex.Overlay.ViewModels.Overlays.DataMatchVM DataMatchVM
		{
			get => dataMatchVM;
			private set => Set(ref dataMatchVM, value);
		}

		private SymeBex.Overlay.ViewModels.Overlays.DataMatchVM dataMatchVM;

		private async Task RegisterBaseServicesAsync()
		{
			ioc.Register<IDispatcher>(() =>  new DVRODispatcher());

			ioc.Register<IUiDispatcher>(() => (new WpfUiDispatcher(Application.Current.Dispatcher)));

			ProgressService = ioc.CreateInstance<ProgressService>();
			ProgressService.Run();

			// The condition is a lambda, so IsInitializing is read again each time the entry is
			// evaluated rather than captured once here.
			ProgressService.Add(new(() => !IsInitializing, "Initializing:"));

			// The instance already created and started above is registered, so every later resolve
			// returns that same running service.
			ioc.Register<ProgressService>(() => ProgressService);

			ioc.Register<SymeBex.FenreRia.ViewModels.ProxyVM>();

			SettingsWindowService = new DravaFen.Features.SettingsWindow.SettingsWindowService();

			FolderPickingService = new FolderPickingService();

			// The transitioner is only created for builds that show overlays; otherwise
			// OverlaysTransitioner is left unassigned.
			if (SKUService.ShowOverlay) {

				OverlaysTransitioner = ioc.CreateInstance<TransitionerService>();
				OverlaysTransitioner.ActiveSlideIndex = 1;
			}

			ioc.Register<Services.EnvironmentService>();

			// EnvironmentService must be resolved here, before the UpdateService below reads its
			// DeploymentEnvironment.
			EnvironmentService = ioc.GetInstance<Services.EnvironmentService>();

			// An IDialogService registered earlier is kept; this default is only added when none
			// exists.
			if (!ioc.IsRegistered<IDialogService>())
			{
				ioc.Register<IDialogService, SymeBex.SubCUI.Controls.SoldeNiaDialogService>();
			}

			var toasterOptions = new MessageOptions()
			{
				FontSize = 16,

			};

			var toaster = new ToasterService(toasterOptions, ioc.GetInstance<IUiDispatcher>());
			// One toaster instance is registered under both the concrete type and the interface,
			// so toasts from either lookup go to the list the main window shows.
			ioc.Register<ToasterService>(() => toaster);
			ioc.Register<IToasterService>(() => toaster);
			ToasterService = toaster;

			// The update container name is the SKU container followed by a suffix chosen from the
			// deployment environment.
			UpdateService = new UpdateService(SKUService.Container + EnvironmentHelpers.ContainerSuffix(EnvironmentService.DeploymentEnvironment), SKUVM.Version.ToString(), ioc.GetInstance<IToasterService>());

			ioc.Register<UpdateService>(() => UpdateService);

			// When a version check fails, the handler pings a configured address (or a fallback
			// when no PingAddress setting exists) and sends a diagnostic email only if that ping
			// succeeds. Any exception in this reporting is discarded, so the handler itself never
			// throws into UpdateService.
			UpdateService.VersionCheckFailed += async (_, e) =>
			{
				try
				{
					var emailService = new EmailService(new Uri("https://emailrelay.example"), "<email-relay-key>");
					var ping = new Ping();
					var reply = await ping.SendPingAsync(ioc.GetInstance<ISettingsService>().TryLoad("PingAddress", out string pingAddress) ? pingAddress : "8.8.8.8", 5000);
					if (reply.Status == IPStatus.Success)
					{
						var host = e.Replace("https://", string.Empty).Replace("/", string.Empty);
						reply = await ping.SendPingAsync(host, 5000);
						var azure = reply.Status == IPStatus.Success;
						// Only IPv4 addresses of this machine are listed in the email body.
						var nic = new List<IPAddress>(from ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList where ip.AddressFamily == AddressFamily.InterNetwork select ip);

						var body = $"This instance of {SKUService.ApplicationTitle} is running on a system named {Environment.MachineName} with IP addresses: {string.Join(",", nic)}. \nIt was {(azure ? string.Empty : "not ")}able to ping {host}.";

						await emailService.SendEmailAsync("dvro@notifications.example", SKUService.ApplicationTitle, "software@vendor.example", "Software", $"{SKUService.ApplicationTitle} failed to connect to blob storage", body, string.Empty);
					}
				}
				catch { }
			};

			// Needs the IDispatcher and IDialogService registered above.
			RomService = new Features.Rayfin.RayfinRomService(ioc.GetInstance<IDispatcher>(), SKUVM.Version, ioc.GetInstance<IDialogService>());

			// The lambda reads Application.Current.MainWindow at resolve time, not now.
			ioc.Register(() => Application.Current.MainWindow);

			// The settings file is settings.json in the Settings folder under the application's
			// base directory.
			var filename = new FileInfo(Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\").FullName, "settings.json"));

			var jsonCrud = new JSONFileCRUD(filename, (name) => {

				// Stored type names may be assembly-qualified, as in "Type, Assembly"; only the
				// part before the first comma is compared. The listed names map onto the types
				// given here, one name is ignored, and any other name returns Continue.
				var type = name.Split(',')[0].Trim();
				return type switch
				{

					"SymeBex.ViewModels.DataIOCollectionVM" => JSONFileCRUD.TypeResolveResult.Resolved(typeof(SoldeNia.WPF.Infrastructure.Communication.DataIOCollectionVM)),
					"DravaFen.Features.EthernetInput.EthernetInputVM" => JSONFileCRUD.TypeResolveResult.Resolved(typeof(DravaFen.Features.EthernetInput.MPLinkInputVM)),
					"SymeBex.FenreRia.ViewModels.EthernetInputVM" => JSONFileCRUD.TypeResolveResult.Resolved(typeof(DravaFen.Features.EthernetInput.MPLinkInputVM)),
					"SymeBex.DVR.ViewModels.SoldeNiaRecordingVM" => JSONFileCRUD.TypeResolveResult.Resolved(typeof(DravaFen.Features.Recording.SoldeNiaRecorderVM)),
					"SoldeNia.Core.Desktop.ViewModels.TimeSourceVM" => JSONFileCRUD.TypeResolveResult.Resolved(typeof(SoldeNia.WPF.Shared.TimeSource.TimeSourceVM)),
					"DravaFen.Features.Orphie.OrphieInputVM" => JSONFileCRUD.TypeResolveResult.Resolved(typeof(DravaFen.Features.EthernetInput.MPLinkInputVM)),
					"DravaFen.Features.Edge.EdgeWebRTCInputVM" => JSONFileCRUD.TypeResolveResult.Resolved(typeof(EdgeInputVM)),
					"DravaFen.Features.EthernetInput.EthernetInputConfigurationService" => JSONFileCRUD.TypeResolveResult.Ignore(),
					_ => JSONFileCRUD.TypeResolveResult.Continue(),
				};
			}, new DirectoryInfoJsonConverter(), new FileInfoJsonConverter(), new SizeJsonConverter(), new RegexJsonConverter(), new RectJsonConverter());

			// The flag is captured by the progress entry's lambda and by the background task
			// below, so clearing it in the task is what removes the error entry.
			var showSettingsError = true;

			try
			{
				jsonCrud.Load();
			}
			catch (Exception e)
			{
				// The error entry stays in the progress list for about 24 seconds after the failed
				// load, then its condition becomes true.
				ProgressService.Add(new(() => !showSettingsError, "ErrorCode:0001 Error opening settings. Please contact support@vendor.example"));
				Task.Run(async () => { 
					await Task.Delay(TimeSpan.FromSeconds(24)); 
					showSettingsError = false; 
				});
				EventLogService.WriteEntry(nameof(ViewModelLocator), "SettingsLoadError", $"Error opening settings file: {e}", EventLogEntryType.Error, 1);
			}

			// The store is registered whether or not Load succeeded, so the services created below
			// can still resolve ICRUD after a settings error.
			ioc.Register<ICRUD>(() => jsonCrud);
			ioc.Register<JSONFileCRUD>(() => jsonCrud);

			// The two-minute interval is passed to the service's constructor; AppInfo, the stream
			// check, the proxy view model and the data view models below are all registered with
			// it.
			settingsService = ioc.CreateInstance<Services.TimedSettingsService>(TimeSpan.FromMinutes(2));
			ioc.Register<Services.TimedSettingsService>(() => settingsService);
			settingsService.Register(AppInfo);

			var streamCheck = new DravaFen.Features.Cloud.StreamCheck();
			settingsService.Register(streamCheck);
			ioc.Register<DravaFen.Features.Cloud.StreamCheck>(() => streamCheck);

			settingsService.Register(ioc.GetInstance<ProxyVM>());

			ioc.Register<IMessageRouter>(() => MessageRouter.Instance);


			// Each tuple holds a communicator type, its display name and no instance yet. Inputs
			// and outputs differ only in the broadcast entry: a listener for input, a broadcaster
			// for output.
			var communicationInputs = new[] { new Tuple<Type, string, ICommunicator>(typeof(NamedUDPCommunicator), "UDP", null), new Tuple<Type, string, ICommunicator>(typeof(NamedTCPCommunicator), "TCP", null), new Tuple<Type, string, ICommunicator>(typeof(NamedSerialCommunicator), "Serial", null), new Tuple<Type, string, ICommunicator>(typeof(NamedUDPBroadcastListener), "UDP Broadcast", null) };
			var communicationOutputs = new[] { new Tuple<Type, string, ICommunicator>(typeof(NamedUDPCommunicator), "UDP", null), new Tuple<Type, string, ICommunicator>(typeof(NamedTCPCommunicator), "TCP", null), new Tuple<Type, string, ICommunicator>(typeof(NamedSerialCommunicator), "Serial", null), new Tuple<Type, string, ICommunicator>(typeof(NamedObservableUDPBroadcaster),"UDP Broadcast", null) };
			ioc.Register<IEnumerable<Tuple<Type, string, ICommunicator>>>(() => communicationInputs, "communicationInputs");

			ioc.Register<IEnumerable<Tuple<Type, string, ICommunicator>>>(() => communicationOutputs, "communicationOutputs");

			DataRelayService = ioc.CreateInstance<DataRelayService>();
			ioc.Register<DataRelayService>(() => DataRelayService);

			DataRoutingService = ioc.CreateInstance<SymeBex.Services.DataRoutingService>("dataoutput");
			ioc.Register<SymeBex.Services.DataRoutingService>(() => DataRoutingService);

			// The relay service and 0 are passed to the constructor; DataMatchVM is given the same
			// 0 and this collection.
			DataIOCollectionVM = ioc.CreateInstance<DataIOCollectionVM>([ioc.GetInstance<DataRelayService>(), 0]);
			DataMatchVM = new SymeBex.Overlay.ViewModels.Overlays.DataMatchVM(0, DataIOCollectionVM);

			var forServices = new List<string>();
			if (SKUService.ShowOverlay)
			{
				forServices.Add("overlays");
			}
			if (SKUService.ShowStreaming)
			{
				forServices.Add("transmission");
			}
			if (SKUService.ShowDataOutput)
			{
				forServices.Add("output");
			}
			if (SKUService.ShowLocalMediaCapture || SKUService.ShowBlackbox)
			{
				forServices.Add("logging");
			}
			// The list is joined with commas and "filtering" is always appended. For overlays and
			// output: ", and filtering", giving "for overlays, output, and filtering.". For output
			// only: "for output and filtering.". For none: "for filtering.".
			var last = (forServices.Count() > 1 ? "," : string.Empty) + (forServices.Any() ? " and " : string.Empty) + "filtering";
			DataIOCollectionVM.HintText = "Add a sensor data source that you can use for " + string.Join(", ", forServices.ToArray()) + last + ".";

			DataIOCollectionVM.DataHeader = SKUService.ShowDataOutput ? "Data I/O" : "Data Input";

			ioc.Register<DataIOCollectionVM>(() => DataIOCollectionVM, "datainput");

			// The key names the communicator list registered above; OutputDataSelectionVM uses the
			// outputs key the same way.
			DataSelectionVM = ioc.CreateInstance<DataSelectionVM>("communicationInputs");
			ioc.Register<DataSelectionVM>(() => DataSelectionVM);

			DataWizardService = ioc.CreateInstance<DataWizardService>(ioc.GetInstance<DataIOCollectionVM>("datainput"), DataRelayService, "Input");

			settingsService.Register(DataIOCollectionVM);

			ioc.Register<IDataDefinitionProvider, FileDataDefinitionProvider>();

			var dataDefiningService = ioc.CreateInstance<DataDefiningService>();

			var dataDefinitionParsingService = new DataDefinitionParsingService(DataRelayService, dataDefiningService);

			ioc.Register<IDataDefinitionParsingService>(() => dataDefinitionParsingService);

			// This one data time source feeds both DataTimeSourceVM and the composite time source
			// below.
			var dataTimeSource = new DataTimeSource(dataDefinitionParsingService);

			var definedDataRepo = new DefinedDataRepo(DataRelayService, dataDefiningService);
			ioc.Register<DefinedDataRepo>(() => definedDataRepo);
			ioc.Register<IDefinedDataRepo>(() => definedDataRepo);


			DataTimeSourceVM = new DataTimeSourceVM(-1, ioc.GetInstance<DataIOCollectionVM>("datainput"), dataTimeSource);

			settingsService.Register(DataTimeSourceVM);

			// PC time, data-derived time and survey time are combined into one time source, and that composite
			// is what gets registered as ITimeSourceService.
			compositeTimeSource = new CompositeTimeSource(
					new PCTimeSource(),
					dataTimeSource,
					compositeNexusTimeSource
				);

			TimeSourceVM = new TimeSourceVM(compositeTimeSource);
			ioc.Register<ITimeSourceService>(() => compositeTimeSource);

			settingsService.Register(TimeSourceVM);

			// DataRelayService also serves as the notifier.
			ioc.Register<SoldeNia.WPF.Shared.Notifications.INotifier>(() => DataRelayService);
			ioc.Register<ILogger>(() => SoldeNiaLogger.Instance);

			// Output selection and routing view models exist only when data output is shown;
			// otherwise they stay unassigned and are not saved in settings.
			if (SKUService.ShowDataOutput)
			{
				OutputDataSelectionVM = ioc.CreateInstance<DataSelectionVM>("communicationOutputs");
				DataRoutingVM = ioc.CreateInstance<DataRoutingVM>([ioc.GetInstance<SymeBex.Services.DataRoutingService>(), 0]);
				settingsService.Register(DataRoutingVM);
			}

			OnCompleted();
		}

		private async Task RegisterVideoAsync()
		{
			var loading = true;
			// loading is captured by the entry's lambda; it is cleared only at the end, after
			// settings have loaded.
			ProgressService.Add(new(() => !loading, "Configuring video sources"));

			var services = RegisterVideoServices();

			try
			{
				await services;
			}
			catch (Exception e)
			{
				EventLogService.WriteEntry(nameof(ViewModelLocator), nameof(RegisterVideoAsync), $"{e}\nInner Exception:\n{e.InnerException?.Message}\n{e.InnerException?.StackTrace}", EventLogEntryType.Error, 1);

				// A failure while awaiting the video services exits with 1001; an exception left
				// on the task exits with 1002, so the log and exit code tell which check failed.
				Application.Current.Shutdown(1001);
				return;
			}


			if (services.Exception != null)
			{
				EventLogService.WriteEntry(nameof(ViewModelLocator), nameof(RegisterVideoAsync), $"{services.Exception}\nInner Exception:\n{services.Exception.InnerException?.Message}\n{services.Exception.InnerException?.StackTrace}", EventLogEntryType.Error, 1);

				Application.Current.Shutdown(1002);
				return;
			}

			if (SKUService.ShowInspection)
			{
				// Inspection web servers start only for builds that show inspection, and always
				// before the local API and settings load.
				await StartInspectionWebServers();
			}

			StartLocalAPI();

			await LoadSettingsAsync();

			loading = false;
		}
	}
}
