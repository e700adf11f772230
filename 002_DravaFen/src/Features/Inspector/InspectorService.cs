/*
 * Acts as a facade for a request layer to run an inspection: choosing and browsing folders,
 * reading and saving per-inspection settings, starting and stopping recordings, clips, streams and
 * audio, and logging events. Most calls forward to injected services. The only state kept here is
 * the inspection directory, the started flag and the progress-overlay flag. StartInspection or
 * SetInspectionDirectory must run before ConfigureInspection or GetInspectionConfiguration,
 * because both build the settings file path from InspectionDirectory. StartRecordingAsync raises
 * the overlay; StopRecordingAsync, HideOverlayCmd, or the grid recorder leaving the Recording
 * state lowers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.TimeSource;
using DravaFen.Features.Grid;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.FenreRia.ViewModels;

using System.Text.Json;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.Models;

namespace DravaFen.Features.Inspector
{
    public class InspectorService : ObservableObject
    {
        /// <summary>
        /// Settings file name, kept inside the current InspectionDirectory and written as a flat
        /// JSON object of string keys and values.
        /// </summary>
        private const string InspectionConfigFile = "inspection.json";
        /// <summary>
        /// Only StartClip and StopClip use this recorder; the split, tag and state calls all go to
        /// gridRecordingVM.
        /// </summary>
        private readonly SyncRecordingService clipRecordingVM;
        private readonly DefinedDataRepo dataRepo;
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// Not readonly because the AudioService property has a private setter that writes here.
        /// </summary>
        private InspectorAudioService audioService;
        private readonly EventsService eventsService;
        private readonly GlobalSettingsVM globalSettings;
        private readonly GridPathSourceService gridPathSourceService;
        /// <summary>
        /// Main recorder: this service reports its state and configures its split time and tag
        /// re-evaluation, and its state changes drive the overlay.
        /// </summary>
        private readonly SyncRecordingService gridRecordingVM;
        private readonly InspectorStreamingService inspectorStreamingService;
        private readonly MultiChannelFramegrabberVM multiChannelFramegrabber;
        /// <summary>
        /// Video inputs; only those with IsStarted set are counted as inputs or get channel names.
        /// </summary>
        private readonly IEnumerable<PreviewVM> previews;
        private readonly RecentInspectionService recentInspectionService;
        private readonly SKUVM skuvm;
        private readonly ITimeSourceService timeSourceService;
        private RelayCommand hideOverlayCmd;
        private bool isInspectionStarted;
        private bool showInspectionInProgressOverlay;

        public InspectorService(
            InspectorAudioService audioService,
            DefinedDataRepo dataRepo,
            IEnumerable<PreviewVM> previews,
            RecentInspectionService recentInspectionService,
            GridPathSourceService gridPathSourceService,
            SyncRecordingService gridRecordingVM,
            SyncRecordingService clipRecordingVM,
            InspectorStreamingService inspectorStreamingService,
            EventsService eventsService,
            ITimeSourceService timeSourceService,
            IDispatcher dispatcher,
            GlobalSettingsVM globalSettings,
            SKUVM skuvm,
            MultiChannelFramegrabberVM multiChannelFramegrabber)
        {
            this.audioService = audioService;
            this.dataRepo = dataRepo;
            this.previews = previews;
            this.recentInspectionService = recentInspectionService;
            this.gridPathSourceService = gridPathSourceService;
            this.gridRecordingVM = gridRecordingVM;
            this.clipRecordingVM = clipRecordingVM;
            this.inspectorStreamingService = inspectorStreamingService;
            this.eventsService = eventsService;
            this.timeSourceService = timeSourceService;
            this.dispatcher = dispatcher;
            this.globalSettings = globalSettings;
            this.skuvm = skuvm;
            this.multiChannelFramegrabber = multiChannelFramegrabber;

            // Returning early here only skips the overlay subscription; every field has already
            // been assigned.
            if (gridRecordingVM == null)
            {
                return;
            }

            // Any state other than Recording, such as a stop, hides the overlay, so it cannot stay
            // up after recording ends even when StopRecordingAsync was not the cause.
            gridRecordingVM.RecordingStateChanged += (_, e) =>
            {
                if (e != RecordingStates.Recording)
                {
                    this.ShowInspectionInProgressOverlay = false;
                }
            };
        }

        public InspectorAudioService AudioService
        {
            get => this.audioService;
            private set => Set(ref this.audioService, value);
        }

        /// <summary>
        /// Created on first access and cached; executing it only clears the overlay flag and leaves
        /// any recording running.
        /// </summary>
        public RelayCommand HideOverlayCmd =>
            this.hideOverlayCmd ??= @hideOverlayCmd = new RelayCommand(() => ShowInspectionInProgressOverlay = false);

        /// <summary>
        /// Null until SetInspectionDirectory runs; it is set without checking that the folder
        /// exists.
        /// </summary>
        public string InspectionDirectory { get; private set; }

        public bool IsInspectionStarted { get => this.isInspectionStarted; private set => Set(ref this.isInspectionStarted, value); }

        /// <summary>
        /// The setter is public so the view and the recorder handler can clear it; Set raises
        /// change notification only when the value actually changes.
        /// </summary>
        public bool ShowInspectionInProgressOverlay
        {
            get => this.showInspectionInProgressOverlay;
            set => Set(ref this.showInspectionInProgressOverlay, value);
        }

        /// <summary>
        /// Applies each recognised key to the path and recording services, then saves the whole
        /// dictionary to the settings file, including keys not handled here such as
        /// ShowVideoPreview. A key that is missing or fails to parse leaves its setting unchanged.
        /// For example, SplitTimeMinutes "abc" fails int.TryParse, yet the raw value is still
        /// saved.
        /// </summary>
        public void ConfigureInspection(Dictionary<string, string> config)
        {
            // A null dictionary changes nothing and writes no file.
            if (config == null)
            {
                return;
            }

            if (config.ContainsKey("DirectoryTemplate"))
            {
                SetDirectoryTemplate(config["DirectoryTemplate"]);
            }

            if (config.ContainsKey("FilenameTemplate"))
            {
                SetFilenameTemplate(config["FilenameTemplate"]);
            }

            if (config.ContainsKey("SplitTimeMinutes") && int.TryParse(config["SplitTimeMinutes"], out var splitTimeMinutes))
            {
                this.SetFileSplit(splitTimeMinutes);
            }

            if (config.ContainsKey("ReevaluateTags") && bool.TryParse(config["ReevaluateTags"], out var reevaluateTags))
            {
                SetReevaluateTags(reevaluateTags);
            }

            // Overwrites any earlier settings file. InspectionDirectory must already be set and
            // exist, since Path.Combine throws on a null path and WriteAllText needs the folder.
            var json = JsonSerializer.Serialize(config);
            File.WriteAllText(Path.Combine(this.InspectionDirectory, InspectionConfigFile), json);
        }

        public int CountInputs()
        {
            // Zero when no preview collection was injected.
            return this.previews?.Count(p => p.IsStarted) ?? 0;
        }

        public async Task<Dictionary<int, string>> CreateAddressesAsync(string ipAddress)
        {
            // The stream is stopped before addresses are rebuilt, so this call ends any running
            // stream.
            this.inspectorStreamingService.StopStream();
            return await this.inspectorStreamingService.CreateAddressesAsync(ipAddress);
        }

        public void CreateDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                return;
            }

            _ = Directory.CreateDirectory(directory);
        }

        public Dictionary<string, IEnumerable<string>> GetAllDrives()
        {
            // Drive root names, skipping optical drives; the filter is deferred and runs when the
            // caller reads the result.
            var drives = DriveInfo
                .GetDrives()
                .Where(d => d.DriveType != DriveType.CDRom)
                .Select(d => d.Name);

            // The empty key marks the top level, matching the parent-to-children shape that
            // GetDirectories returns for a folder.
            return new Dictionary<string, IEnumerable<string>>
            {
                { string.Empty, drives },
            };
        }

        public IEnumerable<string> GetAllInspectionDirectories()
        {
            // Returns null, not an empty list, when no directory is set or the directory no longer
            // exists.
            if (string.IsNullOrEmpty(this.InspectionDirectory) || !Directory.Exists(this.InspectionDirectory))
            {
                return null;
            }

            return FilesFolders.GetAllDirectories(this.InspectionDirectory);
        }

        public IEnumerable<string> GetDataFields()
        {
            // Keys of the combined defined data, skipping null or empty keys and the Checksum
            // field.
            return this.dataRepo.CombinedData
                .Select(d => d.Key)
                .Where(d => !string.IsNullOrEmpty(d) && d != "Checksum");
        }

        public string GetDataForEventCSV(string eventName)
        {
            // Joins every event with that name, one per line, using each record's ToString text;
            // no match gives an empty string.
            return string.Join(Environment.NewLine, this.eventsService.Events.Where(e => e.EventName == eventName));
        }

        public Dictionary<string, IEnumerable<string>> GetDirectories(string directory)
        {
            // A bare drive such as "C:" becomes "C:\", because on Windows "C:" alone means the
            // current folder on that drive, not its root.
            if (directory.Length == 2 && directory.EndsWith(":"))
            {
                directory = directory + "\\";
            }

            var directories = GetFilteredDirectories(directory);
            // The key echoes the normalised folder, so the caller can match the children to the
            // node it expanded.
            return new Dictionary<string, IEnumerable<string>>
            {
                { directory, directories },
            };

        }

        /// <summary>
        /// Walks the whole tree under a folder and maps every visible subfolder's full path to its
        /// parent's path.
        /// </summary>
        public Dictionary<string, string> GetDirectoriesRecursive(string directory)
        {
            if (directory.Length == 2 && directory.EndsWith(":"))
            {
                directory = directory + "\\";
            }

            var dic = new Dictionary<string, string>();
            var directories = GetFilteredDirectories(directory);

            foreach (var d in directories)
            {
                dic.Add(Path.Combine(directory, d), directory);
            }

            // dic grows inside the loop, so folders added in one pass are visited in later passes.
            // For C:\ holding A and B, where A holds A1, the result maps C:\A and C:\B to C:\, and
            // C:\A\A1 to C:\A.
            for (var i = 0; i < dic.Count; i++)
            {
                var dirName = dic.ToArray()[i];

                // An unreadable folder throws from GetDirectories, and that exception ends the
                // whole walk.
                var subDirectories = GetFilteredDirectories(dirName.Key);
                foreach (var subDir in subDirectories)
                {
                    dic.Add(Path.Combine(dirName.Key, subDir), dirName.Key);
                }
            }

            return dic;

        }

        public Dictionary<string, int> GetDirectoryContentsCount(string directory)
        {
            if (directory.Length == 2 && directory.EndsWith(":"))
            {
                directory = directory + "\\";
            }

            var info = new DirectoryInfo(directory);
            // Counts direct files and subfolders only, including hidden and system entries that
            // GetFilteredDirectories drops, so this count can exceed the number of folders listed.
            var count = info.GetFiles().Count() + info.GetDirectories().Count();
            return new Dictionary<string, int>
            {
                { directory, count },
            };
        }

        public Dictionary<string, string> GetEventInfo(string eventName)
        {
            // Uses the latest event with that name. If there is none, the timestamp falls back to
            // the time source's current time and Data is empty.
            var eventRecord = this.eventsService.Events.LastOrDefault(e => e.EventName == eventName);
            // The format is the date, a space, then hours, minutes and seconds without separators,
            // and milliseconds after a dot; GetTimestamp uses the same format.
            var timestamp = (eventRecord?.Timestamp ?? this.timeSourceService.Now()).ToString("yyyy-MM-dd HHmmss.fff");

            return new Dictionary<string, string>
            {
                { "Timestamp", timestamp },
                { "Data", eventRecord?.Data ?? string.Empty },
            };
        }

        public IEnumerable<string> GetEventsAsync()
        {
            return this.eventsService.GetAllEvents().Select(e => e.Name);
        }

        /// <summary>
        /// Reads the saved settings for the current inspection; without a saved file it reports the
        /// live settings of the path service and grid recorder instead.
        /// </summary>
        public Dictionary<string, string> GetInspectionConfiguration()
        {
            var file = Path.Combine(this.InspectionDirectory, InspectionConfigFile);

            if (!File.Exists(file))
            {
                // Booleans come out as True or False via ToString, which bool.TryParse in
                // ConfigureInspection accepts, so these defaults can be sent back unchanged.
                return new Dictionary<string, string>
                {
                    { "DirectoryTemplate", this.gridPathSourceService.DirectoryTemplate },
                    { "FilenameTemplate", this.gridPathSourceService.FilenameTemplate },
                    { "SplitTimeMinutes", this.gridRecordingVM.SplitTimeMinutes.ToString() },
                    { "ReevaluateTags", this.gridRecordingVM.ReevaluateTags.ToString() },
                    { "ShowVideoPreview", "true" },
                };
            }

            var json = File.ReadAllText(file);
            // Keys and values are whatever ConfigureInspection last saved, unfiltered.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }

        public IEnumerable<string> GetPreviousInspections()
        {
            // Drops entries whose folder no longer exists and returns the rest in the reverse of
            // the stored order.
            var directories = this.recentInspectionService.RecentInspections.Where(i => Directory.Exists(i)).ToList();
            directories.Reverse();
            return directories;
        }

        public RecordingStates GetRecordingState()
        {
            return this.gridRecordingVM.RecordingState;
        }

        public Dictionary<int, RecordingStates> GetRecordingStates()
        {
            return this.gridRecordingVM.GetRecordingStates();
        }

        public Dictionary<int, string> GetStartedChannelNames()
        {
            var channelNames = new Dictionary<int, string>();
            // Each started preview's source is read as an MPLATFORMLib IMObject to get its object
            // name. The result is keyed by preview Id, so two started previews with the same Id
            // would make Add throw.
            var startedList = this.previews.Where(p => p.IsStarted);

            foreach (var item in startedList)
            {
                (item.Preview.GetSource() as MPLATFORMLib.IMObject).ObjectNameGet(out var name);
                channelNames.Add(item.Id, name);
            }

            return channelNames;
        }

        public string GetTimestamp()
        {
            return this.timeSourceService.Now().ToString("yyyy-MM-dd HHmmss.fff");
        }

        public bool IsAudioConnected()
        {
            return this.audioService.IsConnected();
        }

        public bool IsAudioRecording()
        {
            return this.audioService.IsRecording();
        }

        public bool IsRecording()
        {
            return this.gridRecordingVM.IsRecording;
        }

        public async Task<string> LogEventAsync(DateTime timestamp, string eventName, string note, string data)
        {
            try
            {
                // When data is given, it is logged in place of the note and the note is dropped;
                // an empty data string logs the note.
                if (string.IsNullOrEmpty(data))
                {
                    await this.eventsService.LogEventAsync(timestamp, string.Empty, eventName, Severity.Low, note);
                }
                else
                {
                    await this.eventsService.LogEventAsync(timestamp, string.Empty, eventName, Severity.Low, data);
                }

                // Returns the event name on success and an empty string if logging throws, so
                // callers must test for empty rather than catch.
                return eventName;
            }
            catch
            {
                return string.Empty;
            }
        }

        public void OpenAudioStream(string address)
        {
            this.audioService.OpenAudioStream(address);
        }

        public void RemoveInspection(string directory)
        {
            this.recentInspectionService.RemoveRecentInspection(directory);
        }

        public void SetDirectoryTemplate(string directoryTemplate)
        {
            this.gridPathSourceService.SetDirectoryTemplate(directoryTemplate);
        }

        public void SetFilenameTemplate(string filename)
        {
            this.gridPathSourceService.SetFilenameTemplate(filename);
        }

        public void SetFileSplit(int splitTimeMinutes)
        {
            this.gridRecordingVM.SplitTimeMinutes = splitTimeMinutes;
        }

        public void SetInspectionDirectory(string directory)
        {
            try
            {
                // Only checks that the path is well formed via GetFullPath; the folder need not
                // exist and is not created.
                _ = Path.GetFullPath(directory);
            }
            catch
            {
                // Any failure becomes an EmbedIO HTTP 400 error, which a web request handler can
                // return as a bad request.
                throw EmbedIO.HttpException.BadRequest("Directory is invalid.");
            }

            // Stored as given, not as the full path, and passed to the path service as its base
            // directory.
            this.InspectionDirectory = directory;
            gridPathSourceService.SetBaseDirectory(new DirectoryInfo(directory));
        }

        public void SetReevaluateTags(bool value)
        {
            this.gridRecordingVM.ReevaluateTags = value;
        }

        public async Task StartClip()
        {
            await this.clipRecordingVM.StartRecordingAsync();
        }

        public void StartInspection(string directory)
        {
            // The folder is set first, so an invalid path throws before the started flag or the
            // recent list change.
            SetInspectionDirectory(directory);

            this.IsInspectionStarted = true;
            this.recentInspectionService.AddRecentInspection(directory);
        }

        public async Task StartRecordingAsync()
        {
            // The overlay is raised before grid mode switches and recording begins, so it is
            // visible during start-up.
            await SetInspectionInProgressVisibility(true);
            // With more than one channel, the UI switches to grid mode before recording starts.
            if (skuvm.NumberOfChannels > 1)
            {
                this.globalSettings.ToGridModeCmd.Execute(null);
            }

            await this.gridRecordingVM.StartRecordingAsync();
            // Raised again after the start, because the constructor's handler clears the overlay
            // on every state other than Recording, and any such state raised while starting would
            // have hidden it.
            SetInspectionInProgressVisibility(true);
        }

        public async Task<string> StartStreamingAsync(int index)
        {
            return await this.inspectorStreamingService.StartStreamAsync(index);
        }

        public async Task StopClip()
        {
            await this.clipRecordingVM.StopRecordingAsync();
        }

        public async Task StopRecordingAsync()
        {
            await this.gridRecordingVM.StopRecordingAsync();
            // Cleared directly here, not through the dispatcher as in StartRecordingAsync.
            this.ShowInspectionInProgressOverlay = false;
        }

        public void StopStreaming()
        {
            this.inspectorStreamingService.StopStream();
        }

        public async Task<string> TakeEventAsync(string eventName)
        {
            try
            {
                // Stamped with the machine's local DateTime.Now and empty data; failures are
                // swallowed as in LogEventAsync.
                await this.eventsService.LogEventAsync(DateTime.Now, string.Empty, eventName, Severity.Low, "");
                return eventName;
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool TakeFramegrab()
        {
            // Returns true whenever TakeFramegrabSetup returns without throwing.
            multiChannelFramegrabber.TakeFramegrabSetup();

            return true;
        }

        /// <summary>
        /// Lists visible child folder names. Names starting with $ and hidden or system folders are
        /// dropped, then common Windows system folder names are removed by exact, case-sensitive
        /// match at every level, not only at a drive root.
        /// </summary>
        private List<String> GetFilteredDirectories(string d)
        {
            var e = new DirectoryInfo(d);
            List<String> folders = e.GetDirectories().Where(a => !a.Name.StartsWith("$") && !a.Attributes.HasFlag(FileAttributes.System) && !a.Attributes.HasFlag(FileAttributes.Hidden)).Select(b => b.Name).ToList();
            folders.Remove("Microsoft");
            folders.Remove("Windows");
            folders.Remove("Program Files");
            folders.Remove("Program Files (x86)");
            folders.Remove("PerfLogs");
            folders.Remove("SymCache");
            return folders;
    
        }

        private async Task SetInspectionInProgressVisibility(bool value)
        {
            // The assignment is handed to the injected dispatcher from a thread-pool task, so the
            // awaiting caller's thread is not the one waiting on the dispatcher call.
            await Task.Run(() =>
            {
                this.dispatcher.Invoke(() =>
                {
                    this.ShowInspectionInProgressOverlay = value;
                });
            });
        }
    }
}
