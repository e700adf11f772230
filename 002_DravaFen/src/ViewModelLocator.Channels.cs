/*
 * Builds the complete object graph for one video channel and returns it as a PriorityVideo,
 * registering most pieces in the container under the channel's string key so other code can
 * resolve them per channel. Input sources (live, Ethernet MPLink, Rayfin RTSP, presentation,
 * screen capture, edge) are created first and gathered into lists that drive the input monitor,
 * preview, recording and streaming. Picture taking, RDI, recording, blackbox, overlay, inspection
 * and edge pieces are then layered on top, each gated by an SKUService or SKUVM flag, so most of
 * the returned members may be null. Per-channel results are also appended to shared collections on
 * the locator (recorders, writers, sync services, picture VMs and so on). Steps that must run on
 * the UI thread are marshalled through dispatchers, while slower factories run on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EmbedIO;
using ExifLibrary;
using GalaSoft.MvvmLight;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.Abstractions;
using MPLATFORMLib;
using SoldeNia.Core;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Services;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Auth;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Messaging;
using SoldeNia.WPF.Shared.Notifications;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
using SoldeNia.WPF.ViewModels;
using DravaFen.API.Interfaces;
using DravaFen.Features.AudioInput;
using DravaFen.Features.Channels;
using DravaFen.Features.Data;
using DravaFen.Features.Edge;
using DravaFen.Features.Output;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using DravaFen.Features.Reconnection;
using DravaFen.Features.Rayfin;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Grid;
using DravaFen.Features.RTSPOutput;
using DravaFen.Features.Signalling;
using DravaFen.Features.Stills;
using DravaFen.Features.VideoOutput;
using DravaFen.Factories;
using DravaFen.MediaCaptureWizard;
using DravaFen.Services;
using DravaFen.ViewModels;
using SoldeNia.Nexus;
using SoldeNia.WPF.Infrastructure.Extensions;
using SymeBex.DVR.Helpers;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Interfaces;
using SymeBex.DVR.Models;
using SymeBex.DVR.Services;
using SymeBex.DVR.ViewModels;
using SymeBex.Extras;
using SymeBex.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.FenreRia.Factories;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using SymeBex.Overlay.ViewModels;

namespace DravaFen
{
    public partial class ViewModelLocator : ObservableObject
    {
        /// <summary>
        /// Takes a zero-based channel index and works with the one-based id everywhere after. For i
        /// = 0, idToLoad is 1, the container key is "1", and derived keys become "1e", "1l", "1c"
        /// and "1ew".
        /// </summary>
        private async Task<PriorityVideo> CreateVideoAsync(int i)
        {
            var stopwatch = Stopwatch.StartNew();

            EventLogService.WriteEntry("ViewModelLocator", "CreateVideoAsync", $"Creating Channel {i}", EventLogEntryType.Information, 2);

            // The one-based number is turned into an invariant-culture string, so container keys
            // stay plain digits whatever the machine's locale.
            int idToLoad = i + 1;
            string id = idToLoad.ToString(CultureInfo.InvariantCulture);

            // The channel name VM is created first because the path parsing services below read
            // the name through a lambda, so a later rename is picked up at each parse.
            ChannelNameVM channelNameVM = new (idToLoad);
            ioc.Register(() => channelNameVM, id);
            settingsService.Register(channelNameVM);

            // Two parsers share the same channel and name but differ in mode: "Videos" serves the
            // main and anomaly recorders, "Clips" serves the clip recorder built near the end.
            PathParsingService parsingService = new (
                idToLoad,
                () => channelNameVM.ChannelName,
                timeSource,
                ParsingMode: "Videos",
                DefinedDataRepo: ioc.GetInstance<DefinedDataRepo>(),
                CurrentProject: ioc.GetInstance<IProjectContext>());

            PathParsingService clipPathParsingService = new (
                idToLoad,
                () => channelNameVM.ChannelName,
                timeSource,
                ParsingMode: "Clips",
                DefinedDataRepo: ioc.GetInstance<DefinedDataRepo>(),
                CurrentProject: ioc.GetInstance<IProjectContext>());

            // Only the "Videos" parser is registered, both as its concrete type and as
            // IPathParsingService, under the channel key.
            ioc.Register(() => parsingService, id);
            ioc.Register<IPathParsingService>(() => parsingService, id);

            // The live source factory is run on the thread pool and awaited, so it does not hold
            // up the calling thread.
            LiveSourceVM soldeNia_Live = await Task.Run(() => LiveSourceVMFactory.Create(idToLoad, ioc));
            settingsService.Register(soldeNia_Live);

            MPLink eInput = new();
            FileLoggingService ethernetInputLogger = new(new FileInfo($"./log/EthernetInput.log"), true);
            // The same Ethernet MPLink instance is registered three ways: as IMPlugins under the
            // "e"-suffixed key, and as IFileClass and MPLink under the plain key. The plugin list
            // below reads it back by the "e" key.
            ioc.Register<IMPlugins>(() => eInput, id + "e");
            ioc.Register<IFileClass>(() => eInput, id);
            ioc.Register(() => eInput, id);
            MPLinkInputVM ethVM = new(idToLoad, eInput, ioc.GetInstance<IDialogService>(), ethernetInputLogger, ioc.GetInstance<IDispatcher>(), ioc.GetInstance<AudioInputState>());
            // The start-state handler is attached before the VM is registered and handed to the
            // settings service.
            ethVM.IsStartedChanged += EthVM_IsStartedChanged;
            ioc.Register(() => ethVM, id);
            settingsService.Register(ethVM);

            // The Rayfin input uses its own MPLink and log file. All Rayfin view models below
            // share the one RestHelper, which is built on this channel's RayfinIPService.
            FileLoggingService rayfinMPLinkLogger = new(new FileInfo($"./log/RayfinInput.log"), true);
            MPLink rayfinMPLink = new();
            RayfinIPService rayfinIPService = new();
            RestHelper restHelper = new(rayfinIPService);
            RayfinRTSPInputVM rayfinInputVM = new(idToLoad, rayfinMPLink, restHelper, ioc.GetInstance<IDialogService>(), rayfinMPLinkLogger, RayfinRentalAssets, ioc.GetInstance<IDispatcher>(), ioc.GetInstance<AudioInputState>());
            RayfinVideoOutputSettingsVM videoOutputSettings = new(restHelper, ioc.GetInstance<IDispatcher>());
            rayfinInputVM.IsStartedChanged += RayfinInputVM_IsStartedChanged;
            LEDSettingsVM ledSettings = new(restHelper);
            LaserSettingsVM laserSettingsVM = new LaserSettingsVM(restHelper, ioc.GetInstance<IDispatcher>());
            // The channel name VM is found again by scanning every registered ChannelNameVM for a
            // matching Id, and the stills parser reads its name through this lookup result.
            ChannelNameVM channelNameVMForPics = ioc.GetAllInstances<ChannelNameVM>().FirstOrDefault(c => c.Id == idToLoad);
            PathParsingService picturePathParsingService = new (
                idToLoad,
                () => channelNameVMForPics.ChannelName,
                ioc.GetInstance<ITimeSourceService>(),
                ParsingMode: "Stills",
                DefinedDataRepo: ioc.GetInstance<DefinedDataRepo>(),
                CurrentProject: ioc.GetInstance<IProjectContext>());
            // The stills path service is also appended to the shared picturePathServices list, so
            // the locator can reach every channel's picture path.
            PathService picturePathService = new(idToLoad, picturePathParsingService);
            picturePathServices.Add(picturePathService);
            PicturePathVM picturePathVM = new(i + 1, picturePathService);
            settingsService.Register(picturePathVM);
            RayfinControlVM rayfinControl = new(ioc.GetInstance<IDispatcher>(), ioc.GetInstance<IDialogService>(), restHelper, idToLoad);
            RayfinNetworkVM rayfinNetworkVM = new(restHelper, ioc.GetInstance<IDialogService>());
            WhiteBalanceVM rayfinWhiteBalanceVM = new(restHelper, ioc.GetInstance<IDispatcher>());
            // Two auxiliary device controls are created with indices 0 and 1, and both share the
            // same laser settings VM.
            AuxDevicesVM rayfinAuxCtrl = new(restHelper, 0, laserSettingsVM);
            AuxDevicesVM rayfinAuxCtrl2 = new(restHelper, 1, laserSettingsVM);
            IMUVM rayfinIMU = new(restHelper);
            // Four expansion output services are keyed 0 to 3, and each gets the matching index as
            // a string ("0" to "3").
            var expansionServices = new ObservableDictionary<int, ExpansionOutputService>
            {
                new KeyValuePair<int, ExpansionOutputService>(0, new ExpansionOutputService(restHelper, "0")),
                new KeyValuePair<int, ExpansionOutputService>(1, new ExpansionOutputService(restHelper, "1")),
                new KeyValuePair<int, ExpansionOutputService>(2, new ExpansionOutputService(restHelper, "2")),
                new KeyValuePair<int, ExpansionOutputService>(3, new ExpansionOutputService(restHelper, "3"))
            };
            ExpansionVM rayfinExpansion = new(restHelper);
            PanAndTiltVM rayfinPanTilt = new(idToLoad, restHelper);
            SystemInfoVM systemInfo = new();
            RayfinDefinedDataVM rayfinDefinedData = new(ioc.GetInstance<DefinedDataRepo>(), rayfinNetworkVM);
            // Functional safety combines the defined data, LED and laser settings, so it has to be
            // constructed after all three exist.
            FunctionalSafety functionalSafety = new(rayfinDefinedData, ledSettings, laserSettingsVM);
            RayfinFileService rayfinFileService = new(restHelper);
            RayfinPathService rayfinPathService = new(rayfinFileService);
            RayfinTimeVM rayfinTimeVM = new RayfinTimeVM(new RayfinTimeService(restHelper), ioc.GetInstance<IDialogService>());
            RayfinFileVM rayfinFileVM = new RayfinFileVM(rayfinFileService, ioc.GetInstance<IDialogService>());
            MultiSenseSettingsVM multiSenseSettingsVM = new MultiSenseSettingsVM(restHelper, ioc.GetInstance<IDispatcher>());
            // The aggregate Rayfin service receives every Rayfin view model and helper built
            // above, plus the shared DataIOCollectionVM and udpListener from the locator.
            RayfinService rayfinService = new(
                videoOutputSettings,
                systemInfo,
                rayfinInputVM,
                rayfinControl,
                rayfinIPService,
                rayfinNetworkVM,
                rayfinWhiteBalanceVM,
                rayfinAuxCtrl,
                rayfinAuxCtrl2,
                rayfinPanTilt,
                ledSettings,
                laserSettingsVM,
                DataIOCollectionVM,
                rayfinDefinedData,
                functionalSafety,
                udpListener: udpListener,
                rayfinIMU,
                rayfinFileVM,
                rayfinTimeVM,
                ioc.GetInstance<IDialogService>(),
                restHelper,
                expansionServices,
                rayfinExpansion,
                multiSenseSettingsVM);

            ioc.Register(() => rayfinService, id);
            ioc.Register(() => rayfinInputVM, id);

            // Only the input, pan-and-tilt and control VMs of the Rayfin set are given to the
            // settings service here.
            settingsService.Register(rayfinInputVM);
            settingsService.Register(rayfinPanTilt);
            settingsService.Register(rayfinControl);

            // Starts null and is assigned inside the dispatcher call. The lines after it use the
            // value straight away, so they rely on Invoke having run the constructor before it
            // returns.
            FenreRiaWebRTCInput webRTCInputModel = null;

            ioc.GetInstance<IDispatcher>().Invoke(() =>
            {
                webRTCInputModel = new(idToLoad);
            });

            DropoutCounter dropout = new(webRTCInputModel);

            // The log path is fixed, so every channel's instance points at the same MPLink.log
            // file. The same holds for the other fixed ./log paths in this method.
            FileLoggingService inputLogger = new(new FileInfo($"./log/MPLink.log"), true);

            MPLink mpLink = ioc.CreateInstance<MPLink>(inputLogger);

            // The WebRTC model and this MPLink are the data stream inputs. Both the presentation
            // input and the edge input VM receive this same array.
            IStreamInput[] dataStreamInputs = [webRTCInputModel, mpLink];

            FileLoggingService logger = new(new FileInfo($"./log/PresentationInputVM.log"), true);

            PresentationInputVM presentationInputVM = ioc.CreateInstance<PresentationInputVM>(idToLoad, dataStreamInputs, logger, StreamFunctionsService);

            ioc.Register(() => presentationInputVM, id);

            settingsService.Register(presentationInputVM);

            InputReconnectionService inputReconnectionService = ioc.CreateInstance<InputReconnectionService>(id);
            // The reconnection service is registered with an extra true argument, unlike the other
            // registrations here.
            ioc.Register(() => inputReconnectionService, id, true);

            TransitionerService inputTransitioner = ioc.CreateInstance<TransitionerService>();
            // Whenever the transitioner reports slide index 1, the presentation input's refresh
            // command runs. Other indices are ignored.
            inputTransitioner.SlideIndexChanged += (_, e) =>
            {
                if (e == 1)
                {
                    presentationInputVM.RefreshCmd.Execute(null);
                }
            };

            // Lists the selectable inputs in order. With ShowRayfin set and ShowRayfinOnly clear,
            // it becomes [Rayfin, live, Ethernet, presentation]. With ShowRayfinOnly set, only the
            // Rayfin input is added.
            List<IPreviewInputVM> listInputs = new();

            if (SKUService.ShowRayfin || SKUService.ShowRayfinOnly)
            {
                listInputs.Add(rayfinInputVM);
            }

            if (!SKUService.ShowRayfinOnly)
            {
                listInputs.Add(soldeNia_Live);
                listInputs.Add(ethVM);
                listInputs.Add(presentationInputVM);
            }

            // Five plugins are listed: the live plugin under key "{id}l", the Ethernet plugin
            // under "{id}e", the channel MPLink, the WebRTC model and the Rayfin MPLink. For
            // channel 2, the keys are "2l" and "2e".
            List<IMPlugins> listPlugins = [ioc.GetInstance<IMPlugins>($"{idToLoad}l"), ioc.GetInstance<IMPlugins>($"{idToLoad}e"), mpLink, webRTCInputModel, rayfinMPLink];
            // Preview inputs mirror the plugin list. The live source and Ethernet MPLink are
            // resolved from the container by the plain channel key.
            List<IPreviewInput> listPreviewInputs =
            [
                ioc.GetInstance<ILiveSource>(id),
                ioc.GetInstance<MPLink>(id),
                webRTCInputModel,
                mpLink,
                rayfinMPLink
            ];

            // Screen capture adds to all three lists using "c"-suffixed keys. It is left out of
            // the selectable inputs when ShowRayfinOnly is set, but it is still added as a plugin
            // and a preview input.
            if (SKUService.ShowScreenCapture)
            {
                CaptureSourceVM captureSourceVM = await Task.Run(() => LiveSourceVMFactory.CreateCaptureSourceVM(idToLoad, ioc));
                settingsService.Register(captureSourceVM);
                if (!SKUService.ShowRayfinOnly)
                {
                    listInputs.Add(captureSourceVM);
                }
                listPlugins.Add(ioc.GetInstance<IMPlugins>($"{idToLoad}c"));
                listPreviewInputs.Add(ioc.GetInstance<ILiveSource>(id + "c"));
            }

            SoldeNiaPreview preview = new (i + 1);

            ioc.Register(() => preview, id);

            ioc.Register(() => listPlugins.AsEnumerable(), id);

            // The preview inputs are copied into an array, which is registered both as
            // IEnumerable<IPreviewInput> and as IPreviewInput[], so inputs added to the list after
            // this point are not included.
            IPreviewInput[] previewInputs = listPreviewInputs.ToArray();

            ioc.Register(() => previewInputs.AsEnumerable<IPreviewInput>(), id);
            ioc.Register(() => previewInputs, id);

            RTSPConnectionService rtspConnectionService = ioc.CreateInstance<RTSPConnectionService>(id);
            RayfinConnectionVM rayfinConnectionVM = ioc.CreateInstance<RayfinConnectionVM>(
                id,
                RayfinRentalAssets,
                ioc.GetInstance<IDialogService>());

            // Receives the same listInputs instance that the edge input VM may be appended to
            // further down. Nothing is selected by default.
            InputMonitorService inputMonitorService = new InputMonitorService(
                inputs: listInputs,
                defaultSelected: null);
            ioc.Register(() => inputMonitorService, id);
            PreviewVM previewVm = null;

            // PreviewVM is created and registered through the WPF application dispatcher. Invoke
            // blocks until that is done, so previewVm is set before the frame grabber uses it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                previewVm = ioc.CreateInstance<PreviewVM>(id, preview, i + 1);
                ioc.Register(() => previewVm, id);
            });

            FrameGrabService framegrabService = new(previewVm, idToLoad);
            ioc.Register(() => framegrabService, id);
            settingsService.Register(framegrabService);

            // Evaluated fresh on each call. It returns true only when the selected input is the
            // Rayfin RTSP VM, its IsStarted value is true (null counts as false), and the LED
            // strobe is enabled. For example, a started Rayfin input with strobe off gives false.
            Func<bool> stabilizeStrobeEnabled = () =>
            {
                if (inputMonitorService.SelectedInput is not RayfinRTSPInputVM vm)
                {
                    return false;
                }

                return (vm.IsStarted ?? false) && ledSettings.IsStrobeEnabled;
            };
            RayfinDataDefinitionParsingService exifParsingService = new (
                rayfinInputVM,
                parsingService: ioc.GetInstance<IDataDefinitionParsingService>());

            // The EXIF service gets the Rayfin-aware parser and the strobe predicate. Both Rayfin
            // still takers below share this EXIF service.
            ExifService exifService = ioc.CreateInstance<ExifService>(exifParsingService, stabilizeStrobeEnabled);
            RayfinInternalStillService rayfinPictureTaker = new(restHelper, exifService, systemInfo);
            RayfinStillService rayfinStills = new(restHelper, exifService, systemInfo);

            // Three picture sources are combined in this order: Rayfin stills, the preview frame
            // grab and the Rayfin internal still taker. The selection service also gets the input
            // monitor and the channel id.
            PictureSourceSelectionService compositePictureTaker = new (
                pictureTakers: [rayfinStills, framegrabService, rayfinPictureTaker],
                inputMonitorService: inputMonitorService,
                id: idToLoad);
            // The strobe disable service is only constructed here. It is given the picture source,
            // the LED settings and the input monitor.
            StrobeDisableService strobeDisableService = new(compositePictureTaker, ledSettings, inputMonitorService);

            settingsService.Register(compositePictureTaker);

            ExifForwardingService exifForwardingService = new (
                rayfinService: rayfinService,
                exifService: exifService,
                ioc.GetInstance<IDataDefinitionParsingService>());

            // Saved pictures use the stills path service and the shared EXIF service, and
            // timestamps come from the locator's time source.
            PictureSavingService pictureSavingService = new (
                pathService: picturePathService,
                exifService: exifService,
                timeSourceService: timeSource);

            RDIService rdiService = new(
                compositePictureTaker,
                pictureSavingService,
                picturePathService,
                restHelper);

            // Each channel's RDI service is appended to the shared rdiServices list.
            rdiServices.Add(rdiService);

            RDIVM rdiVM = new(
                dialogService: ioc.GetInstance<IDialogService>(),
                service: rdiService,
                picturePathService: picturePathService,
                rayfinPicturePathService: rayfinPathService,
                id: idToLoad,
                restHelper: restHelper,
                inputMonitor: inputMonitorService,
                preview: previewVm,
                rayfinControl: rayfinControl);

            settingsService.Register(rdiVM);

            NetworkStatsService networkStats = new();
            ioc.Register(() => networkStats, id);

            // The popout service is registered with the TimedSettingsService instead of
            // settingsService.
            PopoutService popoutService = ioc.CreateInstance<PopoutService>(id, i + 1);
            ioc.GetInstance<TimedSettingsService>().Register(popoutService);

            // Makes a separate list copy of the preview inputs. Recorders, edge output and cloud
            // streaming all receive this list, not the registered array.
            List<IPreviewInput> recordingInputs = new ();

            foreach (IPreviewInput vm in previewInputs)
            {
                recordingInputs.Add(vm);
            }

            EdgeInputVM edgeInputVM = null;
            EdgeOutputVM edgeOutputVM = null;


            // The edge input is built over the same data stream inputs as the presentation input.
            // It joins the selectable inputs unless ShowRayfinOnly is set.
            if (SKUService.ShowEdgeDefault)
            {
                edgeInputVM = new(
                    id: idToLoad,
                    inputs: dataStreamInputs,
                    sourceRepo: edgeSources,
                    dialog: ioc.GetInstance<IDialogService>(),
                    ioc.GetInstance<IReadOnlyAudioInputState>());

                settingsService.Register(edgeInputVM);

                if (!SKUService.ShowRayfinOnly)
                {
                    listInputs.Add(edgeInputVM);
                }
            }

            // Edge streaming depends on SKUVM, not SKUService. The connection provider is a
            // lambda, so it reads edgeSourcesService when called and returns null if that field is
            // null then.
            if (SKUVM.AllowEdgeStreaming)
            {
                EdgeDataOutputService edgeDataOutputService = new(
                    DataRelayService,
                    connectionProvider: () => edgeSourcesService?.GetHubConnection());

                SoldeNiaWebRTCOutput webRTC = new(new MWebRTC_PluginClass(),
                    new FileLoggingService(new FileInfo("./log/SoldeNiaWebRTCOutput.log"), true));

                // The WebRTC and SRT streamers are shared between the edge output service and its
                // view model.
                IOutputStreamer[] edgeStreamers = [webRTC, new SRTStreamer(0)];

                EdgeOutputService edgeOutput = new(
                    id: idToLoad,
                    inputs: recordingInputs,
                    model: edgeServerModel,
                    scaler: videoScalingService,
                    outputs: edgeStreamers,
                    dataOutput: edgeDataOutputService);

                edgeOutputVM = new(
                    streamers: edgeStreamers,
                    edgeOutput: edgeOutput,
                    dialogService: ioc.GetInstance<IDialogService>(),
                    dispatcher: ioc.GetInstance<IDispatcher>(),
                    id: idToLoad);

                settingsService.Register(edgeOutputVM);

                // Concatenating the int with "ew" gives keys such as "1ew" for channel 1.
                ioc.Register(() => edgeOutputVM, idToLoad + "ew");

            }

            SoldeNiaMultiStreamingVM streamingVm = null;
            StreamOutputVM streamOutputVm = null;

            if (SKUService.ShowStreaming)
            {
                // The multi-streaming VM is created on the thread pool over the recording inputs.
                // Its stream output uses the channel preview as its only input and selects it
                // straight away.
                streamingVm = await Task.Run(() => CloudStreamingFactory.CreateMultiStreamingVM(ioc, idToLoad, recordingInputs, false));

                StreamOutput streamOutput = new(streamingVm.Streamers, [preview]) { SelectedInput = preview };
                ioc.Register(() => streamOutput, id);
                streamOutputVm = new(streamOutput);

                ioc.GetInstance<TimedSettingsService>().Register(streamingVm);
            }

            VideoOutputVM outputVM = null;

            if (SKUService.ShowVideoOutput)
            {
                // Video output is offered only on the displays that OutputHelper reports as valid,
                // called with false.
                IEnumerable<string> displayCollection = OutputHelper.GetValidOutputs(false);

                outputVM = ioc.CreateInstance<VideoOutputVM>(id, displayCollection, i + 1, new MRendererClass());
                settingsService.Register(outputVM);
            }

            RTSPOutputVM rtsp = null;

            if (SKUService.ShowRTSPOutput)
            {
                rtsp = ioc.CreateInstance<RTSPOutputVM>(id, i + 1);
                settingsService.Register(rtsp);
            }

            // These stay null unless the matching SKU flag blocks below assign them, and
            // PriorityVideo receives them either way.
            SoldeNiaRecorderVM recordingVM = null;
            BlackboxService blackbox = null;
            MediaCaptureService mediaCaptureService = null;
            SymeBex.DVR.Features.Encoding.SoldeNiaWriter encoder = null;
            string writerType = "vanilla";
            // One scaling service instance is shared by every writer built for this channel.
            VideoScalingService scalingService = new();
            string appName = SKUService.ApplicationTitle;

            // The blackbox writer forces scaling and is added to the shared blackboxWriters list
            // before the blackbox service is created around it.
            if (SKUService.ShowBlackbox)
            {
                MWriterClass blackboxWriter = new ();
                blackboxWriter.PropsSet("events.use_window", "false");

                RecordingStatsService blackboxStats = new(blackboxWriter);
                SymeBex.DVR.Features.Encoding.SoldeNiaWriter blackboxSoldeNiaWriter = new("mp4", "", appName, scalingService, blackboxWriter, blackboxStats, ioc.GetInstance<ITimeSourceService>()) { ForceScaling = true };
                blackboxWriters.Add(blackboxSoldeNiaWriter);

                blackbox = ioc.CreateInstance<BlackboxService>(id, blackboxSoldeNiaWriter, idToLoad, ioc.CreateInstance<FolderWatcherService>());

                ioc.Register(() => blackbox, id);

                settingsService.Register(blackbox);
            }

            SoldeNiaRecorder recorder = null;

            // The main recorder is built when either local media capture or blackbox is enabled.
            // If neither flag is set, recorder and mediaCaptureService stay null.
            if (SKUService.ShowLocalMediaCapture || SKUService.ShowBlackbox)
            {
                MWriterClass recordingWriter = new ();
                recordingWriter.PropsSet("events.use_window", "false");
                // Only the main recording writer gets the "writer.buffers" property. Every writer
                // in this method gets "events.use_window" set to "false".
                recordingWriter.PropsSet("writer.buffers", "200");

                RecordingStatsService recorderStatsService = new(recordingWriter);

                if (writerType == "vanilla")
                {
                    encoder = new ("mp4", "", appName, scalingService, recordingWriter, recorderStatsService, ioc.GetInstance<ITimeSourceService>());
                }

                // The recorder receives the "Videos" parser both as its path parser and as its
                // time parser.
                recorder = new (
                    i + 1,
                    recordingInputs,
                    ioc.GetInstance<IEnumerable<string>>(),
                    writer: encoder,
                    pathParsingService: parsingService,
                    pathTimeParsingService: parsingService);

                recorders.Add(recorder);

                recordingVM = new (idToLoad, recorder, ioc.GetInstance<IDispatcher>(), ioc.GetInstance<IDialogService>(), recorderStatsService);

                SymeBex.DVR.Features.Encoding.SoldeNiaWriter anomalyEncoder;
                MWriterClass anomalyWriter = new();
                anomalyWriter.PropsSet("events.use_window", "false");
                RecordingStatsService anomalyRecordingStatsService = new(anomalyWriter);

                if (writerType == "vanilla")
                {
                    anomalyEncoder = new("mp4", "", appName, scalingService, anomalyWriter, anomalyRecordingStatsService, ioc.GetInstance<ITimeSourceService>());
                    anomalyWriter.PropsSet("events.use_window", "false");
                }
                else
                {
                    anomalyEncoder = encoder;
                }

                // Only the first channel (i == 0) builds the locator's anomalyRecorder. Later
                // channels still create an anomaly encoder but do not assign it.
                if (i == 0)
                {
                    anomalyRecorder = new(idToLoad, recordingInputs, ioc.GetInstance<IEnumerable<string>>(), anomalyEncoder, parsingService, parsingService);
                }

                // IRecordingTimer for the channel is the encoder when one exists. Otherwise it
                // falls back to the recorder itself.
                if (encoder != null)
                {
                    ioc.Register(() => encoder as IRecordingTimer, id);
                }
                else
                {
                    ioc.Register<IRecordingTimer>(() => recorder, id);
                }

                recordingVMs.Add(recordingVM);

                settingsService.Register(recordingVM);

                // The audioInput field is cast directly to MLiveClass, so the cast throws if it
                // holds any other type.
                AudioRecordingService audioRecordingService = new ((MLiveClass)audioInput, recorder, timeSource, idToLoad);

                settingsService.Register(audioRecordingService);

                if (SKUService.ShowInspection)
                {
                    ioc.Register(() => recordingVM, id);
                }

                // pictureTakingVM is a locator field that each channel overwrites. The tuple added
                // to pictureVMs keeps this channel's own instance next to its path and preview
                // VMs.
                pictureTakingVM = new(
                    previewVM: previewVm,
                    inputMonitor: inputMonitorService,
                    pictureTaker: compositePictureTaker,
                    pictureSaver: pictureSavingService,
                    picturePathService: picturePathService,
                    rayfinPicturePathService: rayfinPathService,
                    dialogService: ioc.GetInstance<IDialogService>(),
                    id: idToLoad
                );

                pictureVMs.Add((picturePathVM, pictureTakingVM, previewVm));

                SCIPathSourceService scip = new(recorder, picturePathVM, DataLoggingVM);

                pathSourceServices.Add(scip);

                SCIPathSourceVM scipVM = new(scip, ioc.GetInstance<DefinedDataRepo>(), ioc.GetInstance<IDispatcher>()) { Id = i + 1 };

                settingsService.Register(scipVM);

                // The media capture service ties together the Rayfin control, recorder VM, picture
                // services, RDI and hot keys. GlobalSettingsVM is passed as a lambda, so its
                // current value is read whenever the service asks for it.
                mediaCaptureService = new (
                    rayfinControlVM: rayfinControl,
                    soldeNiaRecordingVM: recordingVM,
                    dispatcher: ioc.GetInstance<IDispatcher>(),
                    windowGrabber: (ForegroundWindowService)ioc.GetInstance<IWindowGrabber>(),
                    numberOfChannels: SKUVM.NumberOfChannels,
                    pictureSavingService: pictureSavingService,
                    pictureTakingVM: pictureTakingVM,
                    pictureSourceSelectionService: compositePictureTaker,
                    picturePathVM: picturePathVM,
                    rdiVM: rdiVM,
                    hotKeyService: new HotKeyService(
                        restHelper: restHelper,
                        rayfinPanTilt: rayfinPanTilt,
                        pictureTakingVM: pictureTakingVM),
                    () => GlobalSettingsVM,
                    idToLoad
                )
                {
                    MediaCaptureTransitionerService = ioc.CreateInstance<TransitionerService>(),
                    BlackboxService = blackbox,
                    Dialog = ioc.GetInstance<IDialogService>(),
                    AudioRecordingService = audioRecordingService,
                    PathSourceVM = scipVM
                };

                settingsService.Register(mediaCaptureService);

                // A separate writer and encoder feed the clip recorder, which uses the "Clips"
                // parser for paths and the "Videos" parser as its second parser.
                MWriterClass oBufWriter = new();
                oBufWriter.PropsSet("events.use_window", "false");
                RecordingStatsService oBufRecordingStats = new(oBufWriter);
                SymeBex.DVR.Features.Encoding.SoldeNiaWriter oBufWriterEncoder = new("mp4", "", appName, scalingService, oBufWriter, oBufRecordingStats, ioc.GetInstance<ITimeSourceService>());

                clipRecorders.Add(new (
                    idToLoad,
                    recordingInputs,
                    ioc.GetInstance<IEnumerable<string>>(),
                    oBufWriterEncoder,
                    clipPathParsingService,
                    parsingService));
            }

            SoldeNiaOverlayVM overlaysVM = null;

            if (SKUService.ShowOverlay)
            {
                overlaysVM = OverlayVMFactory.Create(
                    id: idToLoad,
                    ioc: ioc,
                    dataDefinitions: ioc.GetInstance<IDataDefinitionProvider>()
                        .GetDefinitions()
                        .SelectMany(d => d.Definitions.Values)
                );

                ioc.Register(() => overlaysVM, id);

                // Overlays are loaded immediately if communicators already exist. Otherwise
                // loading waits until DataIOCollectionVM raises SettingsApplied.
                if (DataIOCollectionVM.Communicators.Any())
                {
                    await overlaysVM.LoadAsync();
                }
                else
                {
                    DataIOCollectionVM.SettingsApplied += async (_, __) => await overlaysVM.LoadAsync();
                }

                // The overlay VM is registered with the message router and for TickTack messages,
                // so it can receive messages from both.
                MessageRouter.Instance.Add(overlaysVM);
                MessageIOC.Instance.Add(MessageTypes.TickTack, overlaysVM, typeof(SoldeNiaOverlayVM));
            }

            if (SKUService.ShowInspection)
            {
                IEncoder srtWriter;

                if (writerType == "vanilla")
                {
                    MWriterClass srtWriterClass = new();
                    srtWriterClass.PropsSet("events.use_window", "false");
                    RecordingStatsService srtStats = new(srtWriterClass);
                    srtWriter = new SymeBex.DVR.Features.Encoding.SoldeNiaWriter("mpegts", $"srt://", appName, scalingService, srtWriterClass, srtStats, ioc.GetInstance<ITimeSourceService>())
                    {
                        IsSplittingEnabled = false, ForceScaling = true
                    };
                }
                else
                {
                    srtWriter = encoder;
                }

                // The "as" cast adds null to soldeNiaWriters if srtWriter is not a SoldeNiaWriter.
                soldeNiaWriters.Add(srtWriter as SymeBex.DVR.Features.Encoding.SoldeNiaWriter);

                // Each time the lambda runs, it builds a new tuple and a new InspectorSRTOutput
                // around the same srtWriter.
                ioc.Register(() => new Tuple<PreviewVM, InspectorSRTOutput>(previewVm, new (srtWriter)), id);
            }

            if (SKUService.ShowStreaming)
            {
                NetworkStatsSelectionService networkStatsSelectionService = new(networkStats, streamingVm);
            }

            if (SKUService.ShowLocalMediaCapture)
            {
                RecordingDirectorySyncService picturePathSyncService;

                // Channel 1 alone passes the data logging service and the data path parser into
                // its sync service, in addition to the picture path pieces.
                if (idToLoad == 1)
                {
                    picturePathSyncService = new(recorder, picturePathVM, picturePathService,
                        picturePathParsingService, dataLoggingService, dataPathParsingService);
                }
                else
                {
                    picturePathSyncService = new(recorder, picturePathVM, picturePathService, picturePathParsingService);
                }

                syncServices.Add(picturePathSyncService);
            }

            RecordingSelectionService recordingSelectionService = null;
            RayfinStorageService rayfinStorageService = null;
            CompositeRecordingTimer compositeRecordingTimer = null;

            if (SKUService.ShowLocalMediaCapture)
            {
                // Under ShowLocalMediaCapture the recorder block above has already run, so
                // recorder and mediaCaptureService are set. The recording directory lambda reads
                // the base directory when called, not now.
                RayfinInternalRecorder rayfinInternalRecorder = new(restHelper, recordingInputs, ioc.GetInstance<IDispatcher>());

                recordingSelectionService = new (
                    topsideRecorder: recorder,
                    rayfinInternalRecorder: rayfinInternalRecorder,
                    dispatcher: ioc.GetInstance<IDispatcher>(),
                    dialogService: ioc.GetInstance<IDialogService>(),
                    recordingDirectory: () => mediaCaptureService.PathSourceVM.BaseDirectory);

                rayfinStorageService = new (
                    restHelper: restHelper,
                    pictureTaker: compositePictureTaker,
                    recordingSelectionService: recordingSelectionService,
                    overlaySource: overlaysVM,
                    inputMonitorService: inputMonitorService,
                    rayfinFileService: rayfinFileService,
                    id: idToLoad
                );

                settingsService.Register(rayfinStorageService);

                // The composite timer covers both the topside recorder and the Rayfin internal
                // recorder. It stays null when local media capture is off.
                compositeRecordingTimer = new CompositeRecordingTimer([recorder, rayfinInternalRecorder]);
            }

            SnapPreviewVM snapPreviewVM = new (id: i + 1, channelNameVM, previewVm, ioc.GetInstance<IDispatcher>());
            snapItemVMs.Add(snapPreviewVM);

            settingsService.Register(snapPreviewVM);

            // Collects this channel's components. Any member gated by an SKU flag that was off is
            // null. The SRT, NDI and UDP input and output VMs are created on every SKU, each with
            // its default address.
            PriorityVideo video = new()
            {
                ID = i + 1,
                BlackboxService = blackbox,
                InputMonitorService = inputMonitorService,
                RTSPConnectionService = rtspConnectionService,
                RayfinConnectionVM = rayfinConnectionVM,
                InputTransitionerService = inputTransitioner,
                PreviewVM = previewVm,
                SoldeNiaOutputVM = outputVM,
                StreamingVM = streamingVm,
                StreamOutputVM = streamOutputVm,
                SoldeNiaOverlayVM = overlaysVM,
                RTSPOutputVM = rtsp,
                MediaCaptureService = mediaCaptureService,
                NetworkStatsService = networkStats,
                EthernetInputVM = ethVM,
                RayfinService = rayfinService,
                RDIVM = rdiVM,
                DropoutCounter = dropout,
                EdgeInputVM = edgeInputVM,
                EdgeOutputVM = edgeOutputVM,
                RayfinStorageService = rayfinStorageService,
                RecordingTimer = compositeRecordingTimer,
                SRTOutputVM = new (
                    preview: preview,
                    writer: new MWriterClass(),
                    defaultAddress: "srt://127.0.0.1:54321?mode=caller",
                    defaultParameters: "format='mpegts' protocol='srt://' video::codec='n265' video::b='1M' audio::codec='null'"),
                SRTInputVM = new (
                    preview: preview,
                    file: new MFileClass(),
                    defaultAddress: "srt://127.0.0.1:54321?mode=listener"),
                NDIInputVM = new (preview, new MLiveClass()),
                NDIOutputVM = new (preview, new MRendererClass(), i + 1),
                UDPInputVM = new (preview, new MFileClass(), "udp://127.0.0.1:12345"),
                UDPOutputVM = new (preview, new MWriterClass(), "udp://127.0.0.1:12345"),
                ChannelNameVM = channelNameVM,
                RecordingSelectionService = recordingSelectionService
            };

            if (SKUService.ShowOverlay)
            {
                // Nexus gets the overlay's CharGen, which is safe to read here because overlaysVM
                // is set whenever ShowOverlay is on. The recorder passed in is null if neither
                // capture nor blackbox is enabled.
                await StartNexus(i, recorder, overlaysVM.CharGen, previewVm);
            }

            // In Rayfin-only builds, the Rayfin input is selected first. Then the transitioner's
            // default slide is set to 1 and its move-default command is run.
            if (SKUService.ShowRayfinOnly)
            {
                await inputMonitorService.SelectInput(rayfinInputVM);

                inputTransitioner.DefaultSlideIndex = 1;
                inputTransitioner.MoveDefaultCmd.Execute(null);
            }


            return video;
        }
    }
}
