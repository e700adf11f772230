/*
 * Builds the application's startup chain and its network endpoints. Start creates the license
 * service and SKU model, registers base services, then awaits RegisterWebServices. That method
 * resolves the signaling server list, builds the cloud, management, identity and sign-in services
 * into the shared ioc container, and finally attempts a stream login. The inspection, local,
 * profile and Nexus methods each open a listener on a fixed port: EmbedIO servers run on
 * fire-and-forget tasks, while Nexus uses a TCP server per channel. Most of these read SKUVM and
 * other locator state, so they depend on Start having completed first.
 */
using EmbedIO;
using EmbedIO.WebApi;
using GalaSoft.MvvmLight;
using MLCHARGENLib;
using SoldeNia.Core.Features.Identity;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Models;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Graphics;
using SoldeNia.WPF.Shared.TimeSource;
using DravaFen.API.Controllers;
using DravaFen.Features.Channels;
using DravaFen.Features.Clients;
using DravaFen.Features.Cloud;
using DravaFen.Features.Edge;
using DravaFen.Features.Grid;
using DravaFen.Features.Inspector;
using DravaFen.Features.IntegrityElements;
using DravaFen.Features.LocalAPI;
using DravaFen.Features.MSAL;
using DravaFen.Features.Nexus;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using DravaFen.Helpers;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.Overlay.ViewModels;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        private async Task RegisterWebServices()
        {
            // Fallback list, kept when the cloud call throws or returns no entries.
            var servers = new List<ServerId>
            {
                new ServerId { Name="UK South", Address="signaling-eu.example" },
                new ServerId { Name="UK South 2", Address="uksouth2.signaling.example" },
                new ServerId { Name="UK West", Address="ukwest.signaling.example" },
                new ServerId { Name="Ireland East", Address="irelandeast.signaling.example" },
                new ServerId { Name="US East", Address="signaling-us-east.example" },
                new ServerId { Name="Test Server", Address="testserver.signaling.example" },
            };

            // The host name is built by inserting the deployment environment's string after the
            // fixed prefix, and the auth code is also chosen per environment.
            StreamFunctionsService = new StreamFunctionsService(new Uri("https://streamfunctionsv2" + EnvironmentHelpers.EnvironmentToString(EnvironmentService.DeploymentEnvironment) + ".apps.example/"), EnvironmentHelpers.GetFunctionsAuthCode(EnvironmentService.DeploymentEnvironment));

            RayfinRentalAssets = new RayfinRentalAssets(StreamFunctionsService);

            try
            {

                // A non-empty cloud result replaces the defaults wholesale. An empty result keeps
                // them, and so does a null one, because Any throws on null and the catch below
                // handles it.
                var serversResult = await StreamFunctionsService.ExecuteFunction<IEnumerable<ServerId>>("ServerId");
                if (serversResult.Any())
                    servers = serversResult.ToList();
            }
            catch
            {
                // Failure is logged only as a warning with event id 1, and startup continues with
                // the built-in list.
                EventLogService.WriteEntry("Failed to retrieve servers from cloud.", EventLogEntryType.Warning, 1);
            }

            if (EnvironmentService.DeploymentEnvironment == SoldeNia.WPF.Infrastructure.Communication.DeploymentEnvironments.Stage)
            {
                // Only the first entry whose name matches exactly is removed; any further
                // duplicates would remain.
                var testServer = servers.FirstOrDefault(s => s.Name == "Test Server");
                if (testServer != null)
                    servers.Remove(testServer);
            }

            // The factory sorts by name on every resolution and returns a fresh array, so
            // consumers cannot mutate the captured list through it.
            ioc.Register<IEnumerable<ServerId>>(() => servers.OrderBy(s => s.Name).ToArray());

            ObservableCollection<PresentationSources> presentationSources = new ObservableCollection<PresentationSources>();
            // The lambda captures one collection, so every resolution shares the same observable
            // instance.
            ioc.Register(() => presentationSources);

            // Stage uses a fixed host with no environment suffix; every other environment inserts
            // the environment string, the same pattern as the management URI below.
            Uri aapi = EnvironmentService.DeploymentEnvironment == SoldeNia.WPF.Infrastructure.Communication.DeploymentEnvironments.Stage ? new Uri("https://aapinext.apps.example/") : new Uri("https://aapinext" + EnvironmentHelpers.EnvironmentToString(EnvironmentService.DeploymentEnvironment) + ".apps.example/");

            ioc.Register(() => aapi);

            ValidationService = ioc.CreateInstance<ValidationService>();
            // Only a failed validation changes state here: it clears IsInitializing, while success
            // leaves the flag for later steps.
            ValidationService.Validated += async (_, e) =>
            {
                if (!e.IsSuccess)
                    IsInitializing = false;
            };
            ioc.Register(() => ValidationService);

            // The licensed channel count from SKUVM sizes activation, so SKUVM must already exist.
            ActivationService = ioc.CreateInstance<ActivationService>(SKUVM.NumberOfChannels);
            ActivationService.Activated += ActivationService_Activated;
            ioc.Register(() => ActivationService);

            StreamTransitionerService = ioc.CreateInstance<StreamTransitionerService>();

            Uri mapi = EnvironmentService.DeploymentEnvironment == SoldeNia.WPF.Infrastructure.Communication.DeploymentEnvironments.Stage ? new Uri("https://mapinext.apps.example/") : new Uri("https://mapinext" + EnvironmentHelpers.EnvironmentToString(EnvironmentService.DeploymentEnvironment) + ".apps.example/");

            // Created with the environment-specific management URI chosen just above, then exposed
            // as a singleton via the factory.
            ManagementService = ioc.CreateInstance<MAPIService>(mapi);
            ioc.Register(() => ManagementService);

            ConfigureClientHub();

            ioc.Register<IdentityService>();
            ioc.Register<PeerService>();

            // A single mutable list shared through the container; the registered factory always
            // returns this same instance.
            var streamClientInfo = new List<StreamClientInfo>();
            ioc.Register(() => streamClientInfo);

            // Receives the container itself plus the channel count, so it can resolve further
            // services later.
            StreamLoginService = ioc.CreateInstance<StreamLogInService>(ioc, SKUVM.NumberOfChannels);

            var aad = new AzureADConfig
            {
                ClientId = "YOUR_CLIENT_ID",
                TenantId = "YOUR_TENANT_ID",
                Authority = "https://login.microsoftonline.com/YOUR_TENANT_ID",
                RedirectURI = "http://localhost/",
                CacheFileName = "netcore_winui_cache.txt",
                CacheDir = "C:/temp"
            };

            var msAPI = new MSGraphApiConfig
            {
                MSGraphBaseUrl = "https://graph.microsoft.com/v1.0",
                Scopes = "User.Read Group.Read.All GroupMember.Read.All"
            };

            // One MSAL helper is shared by the Graph helper and the sign-in service, so both use
            // the same client configuration.
            var msalClientHelper = new MSALClientHelper(aad);
            var msGraphHelper = new MSGraphHelper(msAPI, msalClientHelper);
            var signInService = ioc.CreateInstance<SignInService>(msalClientHelper, msGraphHelper);
            ioc.Register(() => signInService);

            SignInVM = ioc.CreateInstance<SignInVM>(StreamLoginService);

            var presentationSourcesService = ioc.CreateInstance<PresentationSourcesService>();
            ioc.Register(() => presentationSourcesService);
            
            // Subscribed before LogIn is called below, so a login event raised during that call is
            // still handled; the handler marshals LogInAsync onto the UI dispatcher.
            StreamLoginService.LoggedIn += (_, e) => ioc.GetInstance<IDispatcher>().Invoke(async () => await LogInAsync(e));
            // Video is registered before login so that LogInAsync finds it in place.
            await RegisterVideoAsync();
            var loginResult = await StreamLoginService.LogIn();
            // The must-stream message is only touched for SKUs needing it. It becomes true when
            // login failed and none of the listed edge licenses is valid.
            if (SKUService.RequiresStreamValidationOrEdgeLicense)
                GlobalSettingsVM.ShowMustStreamMessage = !loginResult.IsSuccess && !SKUVM.HasValidEdgeLicense(2, 4, 5, 6, 8);

            // Edge-capable SKUs start with the transitioner on slide index 2.
            if (SKUVM.AllowEdgeStreaming)
                StreamTransitionerService.ActiveSlideIndex = 2;
        }

        private async Task Start()
        {
            // The CodeMeter flag and product code come from the SKU configuration.
            LicenseService = new(SKUService.UseCodeMeter, SKUService.CodemeterProductCode);
            ioc.Register(() => LicenseService);

            try
            {
                // SKUVM reads the license service, so it must be built after the line above; a
                // failure here logs and exits the process.
                SKUVM = new(LicenseService);
            }
            catch (Exception ex)
            {
                TerminateOnError(ex.ToString(), "Creating SKUVM");
            }

            EventLogService.WriteEntry($"{SKUService.ApplicationTitle} {SKUVM.Version} is starting", EventLogEntryType.Information, 1);

            // The value is discarded; the property is read only for whatever its getter does.
            _ = SKUVM.IsValidLaunchCode;

            AppInfo = new ApplicationInfo(SKUVM, LicenseService);

            // The edge server model is only created for SKUs that show edge by default; otherwise
            // the field keeps its prior value.
            if (SKUService.ShowEdgeDefault)
                edgeServerModel = new EdgeServerModel();

            // Base services must finish before the registrations below and before the web
            // services, which read from the container.
            var baseServices = RegisterBaseServicesAsync();
            await baseServices;

            ioc.Register<IconProvider>();
            ioc.Register<IInputDialog, InputDialogService>();

            if (baseServices.Exception != null)
                throw baseServices.Exception;

            // Runs last because it uses SKUVM, the license-backed services and the base
            // registrations.
            await RegisterWebServices();
        }

        private async Task StartInspectionWebServers()
        {
            // Each recorder is ordered by the Id of the first recording VM that owns it. If VMs
            // with Ids 2 and 1 own recorders A and B, the result is [B, A], making index 0 the
            // lowest-Id channel. First throws if a recorder has no owner.
            var channelRecorders = recorders.OrderBy(r => recordingVMs.First(vm => vm.HasThisRecorder(r)).Id).ToArray();
            // Pairs are ordered by the Id of their second item, so index 0 matches the lowest-Id
            // channel as with the recorders.
            var channelPictureVMs = pictureVMs.OrderBy(p => p.Item2.Id).ToArray();
            // The server runs on a thread-pool task that nothing awaits, so exceptions inside it
            // never reach this method; the using disposes the server once RunAsync ends.
            _ = Task.Run(async () =>
            {
                // The wildcard host prefix makes the listener accept requests for any host name on
                // port 8088.
                using var server = new WebServer(o => o
                    .WithUrlPrefix("http://*:8088")
                    .WithMode(HttpListenerMode.EmbedIO)
                    );

                // Uses the lowest-Id preview and overlay VMs; First throws inside the task if none
                // are registered.
                var framegrabber = ioc.GetAllInstances<PreviewVM>().OrderBy(v => v.Id).First();
                var framegrabberOverlayer = ioc.GetAllInstances<SoldeNiaOverlayVM>().OrderBy(v => v.ID).First();
                var overlayer = new IntegrityElementsOverlayer(framegrabber, framegrabberOverlayer.CharGen);

                // EmbedIO invokes each controller factory per request. Recording, framegrabs and
                // streamdeck are bound to channel index 0 only, while stills receive every
                // channel's picture VM.
                server
                    .WithCors("*", "*", "*")
                    .WithLocalSessionManager()
                    .WithWebApi("/api/recording", m => m
                        .WithController(() => new RecordingController(channelRecorders[0])))
                    .WithWebApi("/api/framegrabs", m => m
                        .WithController(() =>
                        {
                            // A new framegrab service is built around the first channel's pair on
                            // each request.
                            var firstPictureVM = channelPictureVMs[0];
                            return new PictureController(new InspectionFramegrabService(firstPictureVM.Item1, firstPictureVM.Item2));
                        }))
                    .WithWebApi("/api/anomalies", m => m
                        .WithController(() => new AnomalyController(anomalyRecorder)))
                    .WithWebApi("/api/overlays", m => m
                        .WithController(() => new OverlayController(overlayer)))
                    .WithWebApi("/api/stats", m => m
                        .WithController<StatsController>());

                await server.RunAsync();
            });

            var framegrabService = ioc.GetInstance<MultiFramegrabService>();

            var overlayHelpers = ioc.GetAllInstances<SoldeNiaMultiStreamingVM>().OrderBy(v => v.Id).ToArray();

            // The two SyncRecordingService instances are told apart by their registration keys,
            // "Record" and "Clip".
            InspectorService = new(
                ioc.GetInstance<InspectorAudioService>(),
                ioc.GetInstance<DefinedDataRepo>(),
                ioc.GetAllInstances<PreviewVM>().OrderBy(v => v.Id),
                ioc.GetInstance<RecentInspectionService>(),
                ioc.GetInstance<GridPathSourceService>(),
                ioc.GetInstance<SyncRecordingService>("Record"),
                ioc.GetInstance<SyncRecordingService>("Clip"),
                ioc.GetInstance<InspectorStreamingService>(),
                ioc.GetInstance<EventsService>(),
                ioc.GetInstance<ITimeSourceService>(),
                ioc.GetInstance<IDispatcher>(),
                GlobalSettingsVM,
                SKUVM,
                ioc.GetInstance<MultiChannelFramegrabberVM>());

            // This registration happens before the port 13000 server task starts, so the inspector
            // controller created per request can resolve it.
            ioc.Register(() => InspectorService);

            _ = Task.Run(async () =>
            {
                using var server = new WebServer(o => o
                    .WithUrlPrefix("http://*:13000")
                    .WithMode(HttpListenerMode.EmbedIO)
                    );

                server
                    .WithCors("*", "*", "*")
                    .WithLocalSessionManager()
                    .WithWebApi("/api/inspector", m => m
                        .WithController(() => ioc.CreateInstance<RestInspectorController>())
                        )
                    .WithWebApi("/api/stats", m => m
                        .WithController(() => new StatsController())
                        )
                    .WithWebApi("/api/recordersettings", m => m
                        .WithController(() => new Features.Inspector.API.RecorderSettingsController(channelRecorders))
                        )
                    .WithWebApi("/api/still", m => m
                        .WithController(() => new Services.Rayfin.StillController(channelPictureVMs.Select(p => p.Item2).ToArray()))
                        )
                    .WithWebApi("/api/streamdeck", m => m
                        .WithController(() => new Features.StreamDeck.RESTStreamDeckController(channelPictureVMs[0].Item2))
                        )
                    .WithWebApi("/api/audio", m => m
                        .WithController(() => new Features.AudioInput.RemoteAudioController((SymeBex.FenreRia.Models.MPLink)audioService.AudioInput))
                        )
                    .WithWebApi("/api/edge", m => m
                        .WithController(() => new RestEdgeController(PriorityVideoService.Videos.Select(p => p.EdgeOutputVM.EdgeOutput), edgeSourcesService))
                        );

                await server.RunAsync();
            });
        }

        private void StartLocalAPI()
        {
            // Same fire-and-forget pattern as the inspection servers, on port 10000 with a single
            // route.
            _ = Task.Run(async () =>
            {
                using var server = new WebServer(o => o
                    .WithUrlPrefix("http://*:10000")
                    .WithMode(HttpListenerMode.EmbedIO)
                    );

                server
                    .WithCors("*", "*", "*")
                    .WithLocalSessionManager()
                    .WithWebApi("/api/adb", m => m
                        .WithController(() => ioc.CreateInstance<AdbController>())
                        );

                await server.RunAsync();
            });
        }

        private async Task StartNexus(int channelIndex, SoldeNiaRecorder recorder, CoMLCharGenClass chargen, PreviewVM preview)
        {
            var ipAddress = IPAddress.Any;
            // Each channel gets its own port: channel 0 uses 4500, channel 2 uses 4502.
            int port = 4500 + channelIndex;
            var server = new NexusTCPServer(ipAddress, port);
            server.Start();
            // The started server is kept in the shared list, and the recording service joins the
            // composite time source.
            nexusTCPServers.Add(server);
            var recordingService = new NexusRecordingService(recorder);
            compositeNexusTimeSource.Add(recordingService);
            var service = new NexusService(preview, recordingService, server, new NexusOverlayer(preview, chargen), SKUVM.Version.ToString());
        }

        private void StartProfileAPI()
        {
            // Same fire-and-forget pattern, on port 11000; the controller is created through the
            // container per request.
            _ = Task.Run(async () =>
            {
                using var server = new WebServer(o => o
                    .WithUrlPrefix("http://*:11000")
                    .WithMode(HttpListenerMode.EmbedIO)
                    );

                server
                    .WithCors("*", "*", "*")
                    .WithLocalSessionManager()
                    .WithWebApi("/api/profile", m => m
                        .WithController(() => ioc.CreateInstance<RestProfileController>())
                        );

                await server.RunAsync();
            });
        }

        private void TerminateOnError(string error, string activity)
        {
            // The activity is upper-cased into the header, and the process then exits with code 1,
            // so callers never continue past this call.
            EventLogService.WriteEntry($"ERROR {activity.ToUpper()}\n{error}\nThe application will close.", EventLogEntryType.Error, 1);
            Environment.Exit(1);
        }
    }
}
