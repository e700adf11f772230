/*
 * Builds and registers the video, recording, Rayfin, grid, edge, streaming and data-routing
 * services and view models for every channel in the container held by `ioc`. Shared services and
 * lookups are registered first, because later `GetInstance` and `CreateInstance` calls resolve
 * them. One `PriorityVideo` is then created per channel, either one after another or in parallel,
 * and sorted by ID. The multi-channel objects are built from that sorted sequence, and most are
 * gated by `SKUService` flags. The collections are registered last, so later lookups get the
 * complete sets. Fields such as `recorders`, `picturePathServices`, `pictureVMs`, `clipRecorders`,
 * `syncServices` and `snapItemVMs` are read only after channel creation has finished.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.Core.Services;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Features.ReportGeneration;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Media;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features;
using DravaFen.Features.AudioInput;
using DravaFen.Features.Blackbox;
using DravaFen.Features.Channels;
using DravaFen.Features.Data;
using DravaFen.Features.DataRouting;
using DravaFen.Features.DataSync;
using DravaFen.Features.Edge;
using DravaFen.Features.Eventing;
using DravaFen.Features.Grid;
using DravaFen.Features.Inspector;
using DravaFen.Features.Nexus;
using DravaFen.Features.Onvif;
using DravaFen.Features.Output;
using DravaFen.Features.Overlays;
using DravaFen.Features.Projects;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Reconnection;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.DVR.Features.Encoding;
using SymeBex.DVR.Models;
using SymeBex.DVR.ViewModels;
using SymeBex.Overlay;
using SymeBex.Overlay.ViewModels;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using SymeBex.Zeroconf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen {
    public partial class ViewModelLocator : ObservableObject {
        /// <summary>
        /// Backing field for `ReportsVM`; it is assigned only when both `ShowLocalMediaCapture` and
        /// `ShowInspection` are set, and otherwise stays null.
        /// </summary>
        private ReportsVM reportsVM;

        /// <summary>
        /// Uses `ObservableObject.Set`, so bindings are notified when the reports view model is
        /// assigned; only this class can set it.
        /// </summary>
        public ReportsVM ReportsVM {
            get { return reportsVM; }
            private set { Set(ref reportsVM, value); }
        }

        /// <summary>
        /// Awaits input configuration startup, the licensed Rayfin update and every channel's
        /// creation before it builds the aggregates, so callers must await it before reading the
        /// properties it assigns.
        /// </summary>
        private async Task RegisterVideoServices() {
            // The instance is created once and registered through a factory that returns that same
            // object, so every later resolve shares it; the same create-then-register pattern is
            // used for many services below.
            audioService = ioc.CreateInstance<InspectorAudioService>();
            ioc.Register<InspectorAudioService>(() => audioService);
            // Any class built by the container that asks for `IEnumerable<string>` receives the
            // codec list, with repeated names removed by `Distinct`.
            ioc.Register<System.Collections.Generic.IEnumerable<string>>(() =>
            {
                return SoldeNiaWriter.GetFilteredCodecs().Distinct();
            });
            // These interface-to-class mappings are registered before any code below resolves
            // `IProjectContext` or the repair service, which the path parsers and project services
            // depend on.
            ioc.Register<IProjectStoresFactory, ProjectStoresFactory>();
            ioc.Register<IProjectContext, ProjectContext>();
            ioc.Register<IProjectMediaRepairService, ProjectMediaRepairService>();
            ioc.Register<IVideoMetadataService, MFileMetaDataService>();
            ioc.Register<SoldeNia.WPF.Features.Eventing.Services.IPlaybackEventHighlighter, SoldeNia.WPF.Features.Eventing.Services.PlaybackEventHighlighter>();
            var config = new InputConfigurationService();
            ioc.Register<InputConfigurationService>(() => config);
            // The configuration service is registered before it starts, and its start is awaited,
            // so everything after this line sees a started service.
            await config.StartAsync();
            var cameraFinder = new SoldeNiaOnvifCameraFinder(TimeSpan.FromSeconds(20));
            // Discovery is started before registration, so searching runs while the rest of
            // startup proceeds.
            cameraFinder.Start();
            ioc.Register<IOnvifCameraFinder>(() => cameraFinder);
            ioc.Register<IRTSPGrabber, OnvifCoreRTSPGrabber>();
            // `SKUService.ShowRayfin` is passed as a constructor argument in addition to what the
            // container supplies.
            OnvifCameraService = ioc.CreateInstance<OnvifCameraService>(SKUService.ShowRayfin);
            ioc.Register<OnvifCameraService>(() => OnvifCameraService);
            // Resolves `IDispatcher`, so a dispatcher must already be registered before this
            // method runs.
            var rayfinZeroConfDetectionService = new RayfinZeroConfDetectionService(new OnoBrowser(), ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>());

            // The licensed Rayfin list is updated before the detection service is built with
            // `RayfinRentalAssets`, so the service starts from the refreshed list.
            await RayfinRentalAssets.UpdateLicensedRayfins();

            RayfinDetectionService = ioc.CreateInstance<RayfinDetectionService>(
                0,
                RomService,
                rayfinZeroConfDetectionService,
                RayfinRentalAssets);
            ioc.Register<RayfinDetectionService>(() => RayfinDetectionService);
            RayfinUpdateVM = ioc.CreateInstance<RayfinUpdateVM>(RomService);

            // `GetFullPath` resolves the relative log path against the current working directory
            // at startup; the service is then exposed only as `IWindowGrabber`.
            var foregroundWindowService = ioc.CreateInstance<ForegroundWindowService>(
                new FileLoggingService(new FileInfo(Path.GetFullPath(@"./log/ForegroundWindowService.log")), true));
            ioc.Register<IWindowGrabber>(() => foregroundWindowService);
            videoScalingService = ioc.CreateInstance<VideoScalingService>();
            ioc.Register(() => videoScalingService);
            // Collects data receivers; the SignalR receiver is added only when streaming is shown,
            // yet the composite is added to `DataIOCollectionVM` in every case.
            var compositeRx = new CompositeDataReceiver();

            // One state object is registered under both its read-only interface and its concrete
            // type, so readers and the audio view model share a single instance.
            var audioInputState = new AudioInputState();
            ioc.Register<IReadOnlyAudioInputState>(() => audioInputState);
            ioc.Register(() => audioInputState);

            // The audio source and its view model are created only for SKUs with audio enabled;
            // otherwise this method leaves them unset.
            if (SKUService.IsAudioEnabled) {
                audioInput = new FenreRiaSource();
                audioInput.PropsSet("object::audio_channels", "0,0");
                AudioInputVM = new(
                    audioInput,
                    ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>(),
                    0,
                    ioc.GetInstance<AudioInputState>());

                settingsService.Register(AudioInputVM);

                // Registered under the key "audioInput", so only lookups that pass this key get
                // this source.
                ioc.Register(() => audioInput, "audioInput");
            }
            timeSource = ioc.GetInstance<ITimeSourceService>();
            udpListener = new SubCUDPListener(8886);
            dataLoggingService = ioc.CreateInstance<DataLoggingService>();
            var loading = true;

            // The template provider returns a fixed value, so the data path template cannot change
            // at runtime.
            dataPathParsingService = new PathParsingService(
                            0,
                            () => {
                                return "Data";
                            },
                            ioc.GetInstance<ITimeSourceService>(),
                            "Data",
                            ioc.GetInstance<DefinedDataRepo>(),
                            ioc.GetInstance<IProjectContext>());

            // The view model builds its paths through a `PathService` that wraps the parser above,
            // and is then registered with the settings service.
            DataLoggingVM = new DataLoggingVM(
                new PathService(0, dataPathParsingService),
                dataLoggingService,
                0);

            settingsService.Register(DataLoggingVM);

            Stopwatch videoWatch = Stopwatch.StartNew();

            // Picks a singular or plural progress message, for example "Creating 4 Channels" when
            // `NumberOfChannels` is 4.
            if (SKUVM.NumberOfChannels == 1) {
                ProgressService.Add(new Tuple<Func<bool>, string>(() => true, "Creating Channel"));
            }
            else {
                ProgressService.Add(new Tuple<Func<bool>, string>(() => true, $"Creating {SKUVM.NumberOfChannels} Channels"));
            }
            ProgressService.EvaluateTriggers();

            IEnumerable<PriorityVideo> priorityVideos;
            // Any command-line argument equal to "Sequential", ignoring case, selects one-by-one
            // creation; `Array.Find` returns null when no argument matches, so parallel creation
            // is the default.
            bool sequential = Array.Find(Environment.GetCommandLineArgs(), a => a.Equals("Sequential", StringComparison.InvariantCultureIgnoreCase)) is not null;
            if (sequential) {
                var videoTasks = new List<PriorityVideo>();
                for (int i = 0; i < SKUVM.NumberOfChannels; i++) {
                    // The interpolated text is built now, so each entry shows its own channel
                    // number, e.g. "Video 1" for i = 0.
                    this.ProgressService.Add(new Tuple<Func<bool>, string>(() => { return true; }, $"Video {i + 1}"));
                    this.ProgressService.EvaluateTriggers();
                    // Each channel is fully created before the next one starts and before the next
                    // progress entry is added.
                    videoTasks.Add(await CreateVideoAsync(i));
                }

                // `priorityVideos` is a deferred, ordered query over this list, so each later
                // enumeration sorts again but yields the same `PriorityVideo` objects.
                priorityVideos = videoTasks.OrderBy(v => v.ID);
            }
            else {

                var videoTasks = new List<Task<PriorityVideo>>();
                for (int i = 0; i < SKUVM.NumberOfChannels; i++) {
                    // A C# for loop shares one variable across all iterations. Without this copy,
                    // the lambdas started below could read a later value of i, and channels could
                    // be built twice or skipped.
                    int tempId = i;
                    // `Task.Run` runs each creation on the thread pool, and
                    // `ConfigureAwait(false)` keeps continuations off the calling context, so
                    // `CreateVideoAsync` runs for several channels at once.
                    videoTasks.Add(Task.Run(async () => await CreateVideoAsync(tempId).ConfigureAwait(false)));
                }

                // If any creation throws, this await rethrows and none of the code below runs.
                PriorityVideo[] videos = await Task.WhenAll(videoTasks);

                // Sorting by ID gives later `Select` calls the same channel order that the
                // sequential branch produces.
                priorityVideos = videos.OrderBy(v => v.ID);
            }

            loading = false;
            videoWatch.Stop();

            // The title check is case-sensitive; DVR wrappers are built through the dispatcher,
            // one per channel in ID order.
            if (SKUVM.ApplicationTitle.Contains("DVR")) {
                ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>()
                .Invoke(() => {
                    foreach (PriorityVideo pVideo in priorityVideos) {
                        ControlButtonVM controlButtons = new(pVideo.EdgeOutputVM, pVideo.InputMonitorService);
                        DvrVideo dvrVideo = new(
                            pVideo.MediaCaptureService.SoldeNiaRecordingVM,
                            pVideo.InputMonitorService,
                            pVideo.PreviewVM,
                            controlButtons,
                            pVideo.MediaCaptureService.RDIVM,
                            pVideo.MediaCaptureService.PictureTakingVM,
                            dvrVideoSource);

                        dvrVideoVMs.Add(dvrVideo);
                    }
                });
            }

            var nexusTimeSourceSelectionService = new NexusTimeSourceSelectionService(
                    compositeTimeSource,
                    nexusTCPServers,
                    ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>());

            Stopwatch secondaryServices = Stopwatch.StartNew();
            // Edge outputs are taken in channel ID order, so array index i belongs to the i-th
            // channel by ID.
            var edgeOutputs = priorityVideos.Select(p => p.EdgeOutputVM).ToArray();
            MultiChannelEdgeOutputVM = new(edgeOutputs);

            var rayfinServices = priorityVideos.Select(p => p.RayfinService).ToArray();
            // Registers the per-channel Rayfin services as an array in ID order.
            ioc.Register(() => rayfinServices);

            // `First()` throws `InvalidOperationException` if `recorders` or `pictureVMs` is empty
            // when local capture is shown.
            if (SKUService.ShowLocalMediaCapture) {
                var interpretation = new CoabisInterpretation(
                    recorders.First(),
                    anomalyRecorder,
                    pictureVMs.First().Item2,
                    new SubCUDP(1252),
                    new SubCUDP(1259)
                );
            }

            // Both sequences are sorted by `Id` and paired by position, so grabbers with Ids 0 and
            // 1 take the parsers of the picture path services with Ids 0 and 1;
            // `picturePathServices` needs at least as many entries as there are grabbers, or
            // indexing throws.
            var gridFramegrabbers = ioc.GetAllInstances<DravaFen.Services.FrameGrabService>().OrderBy(f => f.Id).ToArray();
            List<(FrameGrabService, IPathParsingService)> framegrabPaths = new();
            for (int i = 0; i < gridFramegrabbers.Length; i++) {
                framegrabPaths.Add(new(gridFramegrabbers[i], picturePathServices.OrderBy(p => p.Id).ToArray()[i].PathParsingService));
            }
            // Grid paths use the same fixed-template pattern as the data path, here with the
            // "${channelname}" template and "Videos".
            PathParsingService gridDirectoryPathParsingService = new(
                            0,
                            () => {
                                return "${channelname}";
                            },
                            ioc.GetInstance<ITimeSourceService>(),
                            "Videos",
                            ioc.GetInstance<SoldeNia.WPF.Features.DataDefinition.DefinedDataRepo>(),
                            ioc.GetInstance<IProjectContext>());
            PathService gridDirectoryPathService = new(0, gridDirectoryPathParsingService);
            var gridExifService = new ExifService(ioc.GetInstance<IDataDefinitionParsingService>(), () => false);
            // The EXIF service is registered so that classes resolved later can share this
            // instance.
            ioc.Register(() => gridExifService);
            PictureSavingService gridPictureSavingService = new(gridDirectoryPathService, gridExifService, ioc.GetInstance<ITimeSourceService>());
            GridPathSourceService gridPathSourceService = new(gridDirectoryPathService);
            ioc.Register(() => gridPathSourceService);
            // The path source view model receives every channel's Rayfin service and the
            // foreground window grabber created above.
            GridPathSourceVM gridPathSourceVM = new(gridPathSourceService, ioc.GetInstance<IDialogService>(), ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>(), foregroundWindowService, priorityVideos.Select(p => p.RayfinService), ioc.GetInstance<DefinedDataRepo>());
            settingsService.Register(gridPathSourceVM);

            // `MultiRayfinControlVM` is assigned only for Rayfin SKUs, but the recorders and grid
            // view models below receive it whether or not this branch ran.
            if (SKUService.ShowRayfin) {
                MultiRayfinControlVM = new(ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>(), priorityVideos.Select(p => p.InputMonitorService), priorityVideos.Select(p => p.RayfinService), priorityVideos.Select(p => p.RayfinStorageService), gridPathSourceVM);
                settingsService.Register(MultiRayfinControlVM);
            }

            MultiChannelRecorder multiChannelRecorder = new MultiChannelRecorder(recorders, MultiRayfinControlVM);

            // These stay null unless the local media capture branch assigns them, and
            // `GridService` receives them in either case.
            MultiChannelFramegrabberVM multiChannelFramegrabberVM = null!;
            GridRecordingVM gridRecordingVM = null!;
            // Each registered preview/SRT tuple becomes a value tuple, sorted by the preview's
            // `Id` so the pairs line up with the channel name view models sorted the same way.
            var vidPairs = ioc.GetAllInstances<System.Tuple<PreviewVM, InspectorSRTOutput>>().Select(t => (t.Item1, t.Item2)).OrderBy(v => v.Item1.Id).ToArray();
            IPathParsingService[] picturePaths = ioc.GetAllInstances<IPathParsingService>().ToArray();

            var channelNameVMs = ioc.GetAllCreatedInstances<ChannelNameVM>().OrderBy(v => v.Id).ToArray();
            // `First()` throws if no `IPathParsingService` has been registered by this point.
            var firstPicturePath = picturePaths.First();
            ioc.Register(() => new InspectorStreamingService(vidPairs, channelNameVMs));

            // One events service is shared by the grid and clip sync recording services and by
            // project initialization.
            var eventsService = ioc.CreateInstance<EventsService>();
            ioc.Register<EventsService>(() => eventsService);

            if (SKUService.ShowLocalMediaCapture) {
                ioc.Register<MultiChannelRecorder>(() => multiChannelRecorder);
                multiChannelFramegrabberVM = new MultiChannelFramegrabberVM(
                    ioc.GetInstance<IDialogService>(),
                    multiChannelRecorder,
                    gridDirectoryPathService,
                    gridPathSourceService,
                    framegrabPaths,
                    ioc.GetInstance<ITimeSourceService>(),
                    gridPictureSavingService,
                    priorityVideos.Select(p => p.MediaCaptureService.RDIVM),
                    picturePathServices.ToList()
                );
                ioc.Register<MultiChannelFramegrabberVM>(() => multiChannelFramegrabberVM);

                SyncRecordingService syncRecordingService = new(
                    multiChannelRecorder,
                    gridDirectoryPathService,
                    gridPathSourceService,
                    ioc.GetInstance<ITimeSourceService>(),
                    multiChannelFramegrabberVM,
                    syncServices.ToArray(),
                    eventsService,
                    ioc.GetInstance<IProjectContext>());


                gridRecordingVM = new(syncRecordingService, ioc.GetInstance<IDialogService>(), ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>(), 0, MultiRayfinControlVM, s => -1);
                settingsService.Register(gridRecordingVM);
                // The key "Record" tells this recorder and its sync service apart from the clip
                // pair registered under "Clip" with the same types.
                ioc.Register<GridRecordingVM>(() => gridRecordingVM, "Record");
                ioc.Register<SyncRecordingService>(() => syncRecordingService, "Record");

                DirectoryService directoryService = new();

                DivePlanVM = new ProjectPlanVM(syncRecordingService, ioc.GetInstance<IDialogService>());
                // The lambda reads the plan's summary text each time it is called, so events get
                // the current text rather than the text at startup.
                eventsService.ProjectPlanItem = () => DivePlanVM.CurrentSummaryText;

                var overlayVMs = ioc.GetAllInstances<SoldeNiaOverlayVM>();

                OverlayNotificationService overlayNotificationService = new OverlayNotificationService(
                    overlayVMs,
                    new[]
                    {
                        DivePlanVM
                    },
                    ioc.GetInstance<IProjectContext>()
                );

                // The project header overlay is built over the same overlay view models that the
                // notification service uses.
                ProjectHeaderOverlayVM = new SoldeNia.WPF.Infrastructure.Overlays.ShowProjectHeaderOverlayVM(new ProjectHeaderOverlayService(overlayVMs.ToArray()));
            }

            GridRecordingVM clipGridRecordingVM = null!;
            // Clip recording exists only when both inspection and local media capture are shown,
            // and it writes under "Clips" with its own recorders.
            if (SKUService.ShowInspection && SKUService.ShowLocalMediaCapture) {
                MultiChannelRecorder clipMultiChannelRecorder = new MultiChannelRecorder(clipRecorders, MultiRayfinControlVM);
                PathService clipDirectoryPathService = new(
                                    0,
                                    new PathParsingService(
                                                0,
                                                () => "${channelname}",
                                                ioc.GetInstance<ITimeSourceService>(),
                                                "Clips",
                                                ioc.GetInstance<DefinedDataRepo>(),
                                                ioc.GetInstance<IProjectContext>()));

                GridPathSourceService clipPathSourceService = new(clipDirectoryPathService);
                // The grid templates are copied now, and the handlers below forward later changes;
                // the base directory reaches the clip service only through `BaseDirectoryChanged`.
                clipPathSourceService.SetDirectoryTemplate(gridPathSourceService.DirectoryTemplate);
                clipPathSourceService.SetFilenameTemplate(gridPathSourceService.FilenameTemplate);

                gridPathSourceService.BaseDirectoryChanged += (s, e) => {
                    clipPathSourceService.SetBaseDirectory(e);
                };
                gridPathSourceService.DirectoryTemplateChanged += (s, e) => {
                    clipPathSourceService.SetDirectoryTemplate(e);
                };
                gridPathSourceService.FilenameTemplateChanged += (s, e) => {
                    clipPathSourceService.SetFilenameTemplate(e);
                };

                // The clip sync service gets null for the framegrabber and the extra sync services
                // that the grid recorder receives.
                SyncRecordingService clipSyncRecordingService = new(
                    clipMultiChannelRecorder,
                    clipDirectoryPathService,
                    clipPathSourceService,
                    ioc.GetInstance<ITimeSourceService>(),
                    null,
                    null,
                    eventsService,
                    ioc.GetInstance<IProjectContext>());

                clipGridRecordingVM = new(clipSyncRecordingService, ioc.GetInstance<IDialogService>(), ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>(), 100, MultiRayfinControlVM, s => -1);
                ioc.Register<SyncRecordingService>(() => clipSyncRecordingService, "Clip");
                ioc.Register<GridRecordingVM>(() => clipGridRecordingVM, "Clip");
            }

            // Copies the per-channel recorders and appends the multi-channel recorder, so the
            // global state listener watches both.
            var recordingSyncServices = new List<IRecorder>(recorders);
            recordingSyncServices.Add(multiChannelRecorder);

            if (SKUService.ShowRayfin) {
                MultiWhiteBalanceVM = new(priorityVideos.Select(p => p.RayfinService), MultiRayfinControlVM);
                MultiRayfinRecordingVM = new(priorityVideos.Select(p => p.RecordingSelectionService), ioc.GetInstance<IDialogService>()); 
                // The still view model takes each channel's capture services together with the
                // grid path services and the shared multi-channel recorder.
                MultiRayfinStillVM = new(ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>(), ioc.GetInstance<IDialogService>(), picturePathServices.ToList(), priorityVideos.Select(p => p.MediaCaptureService), priorityVideos.Select(p => p.MediaCaptureService.RDIVM), priorityVideos.Select(p => p.MediaCaptureService.PictureTakingVM), MultiRayfinControlVM, gridDirectoryPathService, gridPathSourceService, multiChannelRecorder);
            }

            if (SKUService.ShowLocalMediaCapture) {
                InspectionVideoLoggingService inspectionVideoLoggingService = new(recorders.ToArray(), gridPathSourceService, ioc.GetInstance<IProjectContext>());

                // Both photo loggers write to the same log file, each through its own
                // `FileLoggingService`.
                new PhotoLogger(multiChannelFramegrabberVM, new FileLoggingService(new FileInfo("./log/PhotoLogger.log"), true), gridPathSourceService, ioc.GetInstance<ITimeSourceService>());
                new PhotoLogger(MultiRayfinStillVM, new FileLoggingService(new FileInfo("./log/PhotoLogger.log"), true), gridPathSourceService, ioc.GetInstance<ITimeSourceService>());

                // The directory is read through a lambda on each call, so a later change to
                // `DataLoggingVM.Directory` takes effect; `?.` yields null when no directory is
                // set.
                dataLogger = new DataLogger(multiChannelRecorder, () => DataLoggingVM.Directory?.FullName, ioc.CreateInstance<DataLoggingService>());

                if (SKUService.ShowInspection) {
                    _ = new InspectionDataLoggingService(multiChannelRecorder, ioc.GetInstance<IProjectContext>(), DataRelayService, ioc.GetInstance<ITimeSourceService>());

                    // These registrations come before `EventImageCaptureService` is created, so
                    // the container can supply them to it.
                    ioc.Register<IImageCaptureService>(() => MultiRayfinStillVM);
                    ioc.Register<IEventCaptureNotifier, EventCaptureNotifier>();
                    var eventImageCaptureService = ioc.CreateInstance<EventImageCaptureService>();

                    EventsVM = ioc.CreateInstance<EventsVM>(new EventSelectionService(), new AppStateService());
                    // The filtering and creation view models are built around the same `EventsVM`
                    // instance.
                    EventFilteringVM = ioc.CreateInstance<EventFilteringVM>(EventsVM);
                    EventCreationVM = ioc.CreateInstance<EventCreationVM>(EventsVM);
                    ProjectDirectoryVM = ioc.CreateInstance<ProjectDirectoryVM>(DivePlanVM);
                    ReportsVM = ioc.CreateInstance<ReportsVM>(new FileDialogService());

                    settingsService.Register(EventsVM);

                    var resultPathParsingService = new PathParsingService(
                            0,
                            () => {
                                return "[ReportName]";
                            },
                            ioc.GetInstance<ITimeSourceService>(),
                            "[ReportName]",
                            ioc.GetInstance<DefinedDataRepo>(),
                            ioc.GetInstance<IProjectContext>());

                    // Project initialization joins the project context, grid paths, dive plan,
                    // media repair, events and data definitions created or registered above.
                    ProjectInitializationService projectInitializationService = new (
                        ioc.GetInstance<IProjectContext>(),
                        gridPathSourceService,
                        DivePlanVM,
                        ioc.GetInstance<IProjectMediaRepairService>(),
                        ioc.GetInstance<EventsService>(),
                        ioc.GetInstance<IDataDefinitionProvider>());
                }
            }

            // Previews are registered as `IEnumerable<PreviewVM>` here and again as an array near
            // the end, which are two separate service types.
            var previews = ioc.GetAllInstances<PreviewVM>().OrderBy(v => v.Id).ToArray();
            ioc.Register(() => previews.AsEnumerable());

            if (SKUService.ShowInspection) {
                // Recent inspections are tracked only for SKUs that show inspection, and the
                // object is shared through the container.
                RecentInspectionService recentInspections = new RecentInspectionService(0);
                ioc.Register(() => recentInspections);
                settingsService.Register(recentInspections);
            }

            // The listener watches previews, all recorders including the multi-channel one, the
            // `rdiServices` and each channel's recording selection.
            var globalStateListener = new GlobalStateListener(previews, recordingSyncServices, rdiServices, priorityVideos.Select(p => p.RecordingSelectionService));
            var gridMixerService = new GridMixerService(previews.Select(p => p.Preview));

            ProjectDetailsVM projectDetailsVM = ioc.CreateInstance<ProjectDetailsVM>();

            // `GridService` gathers the grid's framegrab, path, recording, clip, picture, state,
            // mixer and project detail parts; some of these may be null depending on the SKU.
            GridService = new GridService(
                multiChannelFramegrabberVM,
                gridPathSourceVM,
                gridRecordingVM,
                clipGridRecordingVM,
                gridPictureSavingService,
                globalStateListener,
                gridMixerService,
                projectDetailsVM);

            // Snap items are ordered by `Id` before the grid view model receives them.
            GridVM = new(snapItemVMs.OrderBy(s => s.Id), ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>());

            List<(EdgeOutputService, Func<string>)> edgeServices = new();
            if (SKUVM.AllowEdgeStreaming) {
                // A `foreach` variable is a fresh copy on every pass, so each lambda reads its own
                // channel's current name.
                foreach (var priorityVideo in priorityVideos) {
                    var service = priorityVideo.EdgeOutputVM.EdgeOutput;
                    var channelName = new Func<string>(() => { return priorityVideo.ChannelNameVM.ChannelName; });
                    edgeServices.Add((service, channelName));
                }
            }

            if (SKUService.ShowEdgeDefault) {
                // When edge streaming is not allowed, `edgeServices` is empty and the sources
                // service receives an empty array.
                edgeSourcesService = new EdgeSourcesService(edgeSources, edgeServices.ToArray(), ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>());
                EdgeServerVM = new(0, edgeSourcesService, ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>(), ioc.GetInstance<SoldeNia.WPF.Shared.Toasts.ToasterService>(), edgeServerModel);
                settingsService.Register(EdgeServerVM);
            }
            // Indexing with `[0]` throws if no `PresentationInputVM` is registered.
            var presentationInput = ioc.GetAllInstances<PresentationInputVM>().OrderBy(v => v.Id).ToArray()[0];
            // Receiving and sending use separate connections. Stopping the send side leaves
            // receiving untouched.
            var rxHubConnection = new HubConnectionBuilder()
                .WithUrl("https://datarouting.example/controllerhub")
                .WithAutomaticReconnect(new SoldeNia.Core.Models.ForeverRetryPolicy())
                .Build();
            var txHubConnection = new HubConnectionBuilder()
                .WithUrl("https://datarouting.example/controllerhub")
                .WithAutomaticReconnect(new SoldeNia.Core.Models.ForeverRetryPolicy())
                .Build();

            // The receiver and sender, plus an identity controller for each connection, are wired
            // only when streaming is shown.
            if (SKUService.ShowStreaming) {
                var streaming = ioc.GetAllInstances<SoldeNiaMultiStreamingVM>().OrderBy(v => v.Id).First();
                var rx = new SignalRReceivingService(rxHubConnection);
                _ = new HubConnectionService(presentationInput, rxHubConnection, streaming);
                var tx = new DataStreamingService(streaming, DataRelayService, txHubConnection);
                // The receiving identity is read from `DataRoutingVM.RawValue` each time it is
                // needed, and is cast to string.
                var rxDataIDController = new DataIdentityController(rxHubConnection, () => (string)DataRoutingVM.RawValue!);
                compositeRx.Add(rx);
                // The sending identity is the presentation's Id only while `IsStreaming` is true
                // (null counts as false) and a presentation is set; otherwise it is an empty
                // string.
                var txDataIDController = new DataIdentityController(txHubConnection, () => (streaming.IsStreaming ?? false) && streaming.Presentation is not null ? streaming.Presentation.Id.ToString() : string.Empty);
                // When the input starts, the routing value is set before the send connection
                // starts; the start and stop tasks are not awaited, so the handler returns before
                // the connection changes state.
                presentationInput.IsStartedChanged += (o, e) => {
                    if (e == false) {
                        txHubConnection.StopAsync();
                    }
                    else {
                        // The receiving identity is the presentation that the input receives.
                        DataRoutingVM?.RawValue = presentationInput.SelectedPresentation?.Presentation?.Id.ToString();
                        txHubConnection.StartAsync();
                    }
                };
                // Stopping the stream stops the send connection, but starting the stream does not
                // restart it; only a presentation input start does.
                streaming.IsStreamingChanged += (o, e) => {
                    if (e == false) {
                        txHubConnection.StopAsync();
                    }
                };
            }

            DataIOCollectionVM.Add(compositeRx);
            if (SKUService.ShowDataOutput) {
                // The composite receiver becomes a routing input only for SKUs that show data
                // output.
                DataRoutingVM.InputToAdd = compositeRx;
            }

            if (SKUService.ShowInspection) {
                // Each picture tuple yields a framegrab service built from its first two items,
                // paired with its third item; `Select` is deferred, so these objects are created
                // when the sequence is enumerated.
                var framegrabFilterPairs = pictureVMs.Select(p => ((DravaFen.API.Interfaces.IInspectionFramegrabService)new InspectionFramegrabService(p.Item1, p.Item2), p.Item3));
                var multiFramegrab = new MultiFramegrabService(framegrabFilterPairs);
                ioc.Register(() => multiFramegrab);
            }

            // One reconnection service wraps every registered `InputReconnectionService`.
            MultiInputReconnectionService = ioc.CreateInstance<MultiInputReconnectionService>(ioc.GetAllInstances<InputReconnectionService>());
            // A data logging service is created for each blackbox service, in `Id` order.
            foreach (var blackboxService in ioc.GetAllInstances<SymeBex.DVR.ViewModels.BlackboxService>().OrderBy(v => v.Id)) {
              var blackboxDataLoggingService = ioc.CreateInstance<BlackboxDataLoggingService>(blackboxService);
            }

            var presentationArray = ioc.GetAllInstances<PresentationInputVM>().OrderBy(v => v.Id).ToArray();
            var streamingArray = ioc.GetAllInstances<SoldeNiaMultiStreamingVM>().OrderBy(v => v.Id).ToArray();
            // Any exception while building or registering the global settings is caught, and
            // `GlobalSettingsVM` then keeps its earlier value, which the image logging service
            // below receives.
            try {
                GlobalSettingsVM = new GlobalSettingsVM(presentationArray, streamingArray, soldeNiaWriters.ToArray(), previews, recorders.ToArray(), GridVM, ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>(), SKUVM.NumberOfChannels);
                settingsService.Register(GlobalSettingsVM);
            } catch (System.Exception) {
            }

            if (SKUService.ShowLocalMediaCapture) {
                // The notifiers are the grid framegrabber followed by each channel's picture
                // taker, in channel ID order.
                var savedNotifiers = new List<IPictureSavedNotifier>() { ioc.GetInstance<MultiChannelFramegrabberVM>() };
                savedNotifiers.AddRange(priorityVideos.Select(p => p.MediaCaptureService.PictureTakingVM));
                ImageLoggingService imageLoggingService = new ImageLoggingService(ioc.GetInstance<IProjectContext>(), ioc.GetInstance<ITimeSourceService>(), GlobalSettingsVM, savedNotifiers.ToArray());
            }

            var inputMonitors = priorityVideos.Select(p => p.InputMonitorService).ToArray();
            var liveSources = ioc.GetAllInstances<ILiveSource>().ToArray();
            var mpLinkInputs = priorityVideos.Select(p => p.EthernetInputVM).ToArray();
            var captureSources = inputMonitors.SelectMany(m => m.Inputs.OfType<CaptureSourceVM>()).ToArray();
            var mpLinksToRegister = ioc.GetAllInstances<MPLink>().ToArray();
            // These collections are registered only after every channel and aggregate exists, so
            // later resolves see the final sets.
            ioc.Register(() => priorityVideos.AsEnumerable());
            ioc.Register(() => inputMonitors.AsEnumerable());
            ioc.Register(() => liveSources);
            ioc.Register(() => mpLinkInputs);
            ioc.Register(() => captureSources);
            ioc.Register(() => presentationArray);
            ioc.Register(() => mpLinksToRegister);
            ioc.Register(() => streamingArray);
            ioc.Register(() => previews);

            // The priority video service takes a materialized array, so it holds fixed instances
            // rather than the deferred query.
            PriorityVideoService = new PriorityVideoService(priorityVideos.ToArray(), globalSettings, skuVM, ioc.GetInstance<SoldeNia.WPF.Shared.Dispatch.IDispatcher>());
        }
    }
}
