/*
 * Records the first running preview input to timestamped MP4 files in a chosen blackbox folder and
 * keeps that recording going. Commands, applied settings and input start/stop events all go
 * through StopAsync and StartAsync, which give the encoder a file path and keep the returned
 * transport for stopping later. A five-second monitor timer checks the drive and folder, reports
 * status through Error and restarts recording when it should be running but is not. When
 * FolderWatcherService reports that the folder is over GBLimit, the oldest file is deleted, and
 * ApproxTimeLimit estimates how long GBLimit lasts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using SymeBex.DVR.Models;
using SymeBex.DVR.Services;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
using System.Reflection;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.DVR.ViewModels
{
    /// <summary>
    /// Id is the primary key for stored settings. Members marked JsonIgnore are runtime state,
    /// while the directory, enabled flag, limit, GPU and downscale values are serialized.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class BlackboxService : ObservableObject,
        ISetting,
        IId
    {
        #region Private
        private readonly FolderWatcherService watcher;

        private readonly IDialogService dialog;
        private readonly IEncoder encoder;
        private readonly IEnumerable<IPreviewInput> inputs;
        /// <summary>
        /// Ticks every 5000 ms on a timer thread. Only the constructor that takes services
        /// subscribes to it and starts it.
        /// </summary>
        private readonly System.Timers.Timer recordingMonitor = new System.Timers.Timer { Interval = TimeSpan.FromSeconds(5).TotalMilliseconds };
        private readonly ITimeSourceService timeSource;
        private readonly IPathParsingService pathService;
        /// <summary>
        /// Compared with AvailableFreeSpace * 1e-6, so the unit is decimal megabytes. IsPathValid
        /// uses the same threshold written as 300000000 bytes.
        /// </summary>
        private const int MinimumSpaceRequired = 300; //required to start encoding. in mb
        #endregion

        [JsonIgnore]
        public TimeSpan ApproxTimeLimit
        {
            // Only SetApproxTimeLimit assigns this property. It is a figure to display, not a
            // limit the service enforces.
            get => approxTimeLimit; set => Set(ref approxTimeLimit, value);
        }

        public DirectoryInfo BlackBoxDirectory
        {
            get => blackBoxDirectory;
            set => Set(ref blackBoxDirectory, value);
        }

        public bool DownscaleBlackbox
        {
            get => downscaleBlackbox;
            set
            {
                // Set returns false when the value does not change, so the encoder is touched only
                // on a real change. With the JSON constructor the encoder is null and only the
                // field is stored.
                if (!Set(ref downscaleBlackbox, value))
                {
                    return;
                }

                if (encoder == null)
                {
                    return;
                }

                encoder.ForceScaling = value;
            }
        }

        [JsonIgnore]
        public string Error
        {
            get => error;
            set => Set(ref error, value);
        }

        public float GBLimit
        {
            get => gbLimit;
            set
            {
                // A change is pushed to the watcher and the time estimate is worked out again,
                // because the estimate scales linearly with GBLimit.
                if (Set(ref gbLimit, value))
                {
                    if (watcher != null)
                    {
                        watcher.GBLimit = value;
                    }

                    SetApproxTimeLimit();
                }
            }
        }

        private DirectoryInfo blackBoxDirectory;

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsBlackBoxEnabled
        {
            get => isBlackBoxEnabled;
            set => Set(ref isBlackBoxEnabled, value);
        }

        [JsonIgnore]
        public bool IsStarted
        {
            get => isStarted;
            private set => Set(ref isStarted, value);
        }

        /// <summary>
        /// Created lazily on first access and then reused. Directory.Exists returns false for a
        /// null path, so a missing or unset directory takes the error branch.
        /// </summary>
        [JsonIgnore]
        public RelayCommand OpenFolderCmd
            => openFolderCmd ?? (openFolderCmd = new RelayCommand(
                () =>
                {
                    // check if blackBoxDirectory isn't null and exists
                    if (Directory.Exists(BlackBoxDirectory?.FullName))
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo
                        {
                            Arguments = BlackBoxDirectory.FullName,
                            FileName = "explorer.exe"
                        };
                        try
                        {
                            // open directory in explorer.
                            Process.Start(startInfo);
                        }
                        catch
                        {
                            dialog.Show($@"Unable to open {BlackBoxDirectory.FullName}. Try opening manually from Windows Explorer.", "SoldeNia");
                        }
                    }
                    else
                    {
                        dialog.Show(BlackBoxDirectory?.FullName + " Directory does not exist!", "SoldeNia");
                    }
                }));

        [JsonIgnore]
        public FileInfo Path
        {
            get => path;
            set
            {
                Set(ref path, value);
            }
        }

        [JsonIgnore]
        public RelayCommand SelectDirectoryCmd
            => selectDirectoryCmd ?? (selectDirectoryCmd = new RelayCommand(
                () =>
                {
                    FolderBrowserDialog folderDialog = new FolderBrowserDialog();
                    if (folderDialog.ShowDialog() == DialogResult.OK)
                    {
                        BlackBoxDirectory = new DirectoryInfo(folderDialog.SelectedPath);
                    }

                    // Runs even when the dialog is cancelled. It returns early when no input is
                    // running.
                    SetApproxTimeLimit();
                }));

        [JsonIgnore]
        public RelayCommand StartCmd
            => startCmd ?? (startCmd = new RelayCommand(
                async () =>
                {
                    // Set before anything else so the monitor counts the blackbox as wanted. It is
                    // turned off again only on a cancelled folder choice or when no input is
                    // running.
                    IsBlackBoxEnabled = true;
                    if (BlackBoxDirectory == null)
                    {
                        FolderBrowserDialog folderDialog = new FolderBrowserDialog();
                        if (folderDialog.ShowDialog() == DialogResult.OK)
                        {
                            BlackBoxDirectory = new DirectoryInfo(folderDialog.SelectedPath);
                        }
                        else
                        {
                            IsBlackBoxEnabled = false;
                            return;
                        }
                    }

                    // The check runs with a one-second timeout. ConfigureAwait(true) resumes on
                    // the captured context, where the dialogs and commands run.
                    if (!await IsPathValidAsync().ConfigureAwait(true))
                    {
                        return;
                    } else {
                        SetApproxTimeLimit();
                        if (!IsStarted)
                        {
                            // With no running input there is nothing to record, so the blackbox is
                            // disabled and the watcher is not pointed at the folder.
                            if (StartedInput == null)
                            {
                                IsBlackBoxEnabled = false;
                                return;
                            }

                            await StartAsync();
                        }

                        // Runs whether or not recording was already started. Path.Combine with one
                        // argument returns that path unchanged.
                        watcher.SetFolder(new DirectoryInfo(System.IO.Path.Combine(BlackBoxDirectory.FullName)));
                    }
                }));


        /// <summary>
        /// Runs IsPathValid on the thread pool and waits for whichever finishes first, the check or
        /// a 1000 ms delay. The check's error message is discarded, and after a timeout the check
        /// keeps running unobserved.
        /// </summary>
        private async Task<bool> IsPathValidAsync()
        {
            bool isValid = false;
            // start async task to check if the path is valid.
            Task task = Task.Run(() =>
            {
                isValid = IsPathValid(BlackBoxDirectory.FullName, out string _);
            });
            //wait until the check completes, for maximum of 1 sec. if 1 sec is exceeded, show error.

            Task completed = await Task.WhenAny(task, Task.Delay(1000)).ConfigureAwait(true);
            // Only a check that finishes within the second counts. A slow drive, such as an
            // offline network share, is reported as inaccessible.
            if (completed != task)
            {
                dialog.ShowDialog("Path is inaccessable. Could be an offline network drive.", "SoldeNia");
                return false;
            }
            return isValid;
        }

        [JsonIgnore]
        public RelayCommand StopCmd
            => stopCmd ?? (stopCmd = new RelayCommand(
                async () =>
                {
                    // Disabling first stops the monitor from restarting the recording on its next
                    // tick.
                    IsBlackBoxEnabled = false;
                    await StopAsync();
                }));

        public bool UseGPU
        {
            get => useGPU;
            set
            {
                if (!Set(ref useGPU, value))
                {
                    return;
                }

                if (encoder == null)
                {
                    return;
                }

                encoder.UseGPU = value;
            }
        }

        /// <summary>
        /// Picks the first input whose IsStarted is true, skipping null entries. It is null when
        /// inputs is null or none are started.
        /// </summary>
        private IPreviewInput StartedInput => inputs?.FirstOrDefault(i => i?.IsStarted == true);

        private TimeSpan approxTimeLimit;
        private bool downscaleBlackbox = true;
        /// <summary>
        /// The initial status, shown until the monitor's first tick overwrites it.
        /// </summary>
        private string error = "Blackbox is working correctly";
        private float gbLimit = 100;
        private bool isBlackBoxEnabled;
        private bool isStarted;
        private bool isStartInProgress;
        private DateTime lastAlmostFullAlert;
        private DateTime noDirectoryAlert;
        private RelayCommand openFolderCmd;
        private FileInfo path;
        private RelayCommand selectDirectoryCmd;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;
        private ITransport transport;
        private bool useGPU;

        /// <summary>
        /// Used for deserialized settings. It leaves the encoder, watcher, dialog and the other
        /// services null and starts no timer, so such an instance serves only as a settings source.
        /// </summary>
        [JsonConstructor]
        public BlackboxService(int id)
        {
            Id = id;
        }

        /// <summary>
        /// The dialog is checked for null, but watcher and inputs are dereferenced below, so a null
        /// value for either throws NullReferenceException.
        /// </summary>
        [PreferredConstructor]
        public BlackboxService(IEncoder encoder, IEnumerable<IPreviewInput> inputs, int id, FolderWatcherService watcher, IDialogService dialog, ITimeSourceService timeSource, IPathParsingService pathService) : this(id)
        {
            this.dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
            this.encoder = encoder;
            this.inputs = inputs;
            this.watcher = watcher;
            this.dialog = dialog;
            this.timeSource = timeSource;
            this.pathService = pathService;
            this.watcher.LimitExceeded += Watcher_LimitExceeded;

            foreach (IPreviewInput input in inputs)
            {
                input.IsStartedChanged += Input_IsStartedChanged;
            }

            recordingMonitor.Elapsed += RecordingMonitor_Elapsed;
            recordingMonitor.Start();
        }

        public async Task ApplySettingsAsync(BlackboxService clone)
        {
            BlackBoxDirectory = clone.BlackBoxDirectory;
            IsBlackBoxEnabled = clone.IsBlackBoxEnabled;
            // The watcher gets the limit first. The GBLimit setter then runs and recalculates the
            // estimate only if the value changed.
            GBLimit = watcher.GBLimit = clone.GBLimit;
            // A null directory here makes SetFolder turn watcher events off.
            watcher.SetFolder(BlackBoxDirectory);
            UseGPU = clone.UseGPU;
            DownscaleBlackbox = clone.DownscaleBlackbox;
            if (IsBlackBoxEnabled)
            {
                SetApproxTimeLimit();
                if (StartedInput == null)
                {
                    Error = "Could not find input. (1)";
                    return;
                }

                // Stopping and starting again opens a new timestamped file, so a new directory or
                // encoder settings take effect.
                await StopAsync().ConfigureAwait(true);
                await StartAsync().ConfigureAwait(true);
            }
            else
            {
                await StopAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException for any object that is not a BlackboxService.
        /// </summary>
        public Task ApplySettingsAsync(object clone) => ApplySettingsAsync((BlackboxService)clone);

        /// <summary>
        /// Async void event handler. The estimate is refreshed on any start, even with the blackbox
        /// disabled, while a false or null state stops recording.
        /// </summary>
        private async void Input_IsStartedChanged(object sender, bool? e)
        {
            if (e == true)
            {
                SetApproxTimeLimit();
            }

            if (!IsBlackBoxEnabled || BlackBoxDirectory == null)
            {
                return;
            }

            if (e == true)
            {
                // StartAsync records StartedInput, the first started input, which need not be the
                // sender.
                if (!(sender is IPreviewInput input))
                {
                    Error = "Could not find input. (2)";
                    return;
                }

                await StopAsync();
                await StartAsync().ConfigureAwait(true);
            }
            else
            {
                await StopAsync();
            }
        }

        /// <summary>
        /// Works through a ladder of checks on each tick. Each failing check writes its own Error
        /// text and returns, and the last step restarts a recording that should be running.
        /// </summary>
        private async void RecordingMonitor_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Neither a directory nor the enabled flag means nothing to monitor, so Error keeps
            // its last value.
            if (BlackBoxDirectory == null && !IsBlackBoxEnabled)
            {
                return;
            }

            if (BlackBoxDirectory == null)
            {
                Error = "Error: No directory selected.";
                return;
            }

            // Skips the tick while StartAsync is running, so the monitor cannot start a second
            // recording alongside it.
            if (isStartInProgress)
            {
                Error = "Start in progress...";
                return;
            }

            // A null transport compares unequal to eMS_Running, so IsStarted becomes false before
            // the first start.
            IsStarted = transport?.GetState() == eMState.eMS_Running;
            Error = string.Empty;

            if (!IsBlackBoxEnabled)
            {
                return;
            }

            if (StartedInput == null)
            {
                Error = "Could not find input. (3)";
                return;
            }

            // error check for almost full directory (<300mb) or directory is not available anymore.
            DriveInfo drive;
            try
            {
                // The DriveInfo constructor throws for a root it does not accept, and that is
                // reported as a missing drive.
                drive = new DriveInfo(BlackBoxDirectory.Root.FullName);
            }
            catch
            {
                Error = "Error: Drive: " + BlackBoxDirectory.Root.FullName + " does not exist.";
                return;
            }

            if (drive == null)
            {
                Error = "Error: Drive: " + BlackBoxDirectory.Root.FullName + " does not exist.";
                return;
            }

            if (!drive.IsReady)
            {
                Error = "Error: Drive: " + BlackBoxDirectory.Root.FullName + " is not ready.";
                return;
            }

            // Example: 250,000,000 free bytes * 1e-6 = 250, which is not above 300, so the drive
            // counts as full and no restart is tried.
            if ((drive.AvailableFreeSpace * 1e-6) <= MinimumSpaceRequired)
            {
                Error = "Error: Drive: " + drive.Name + " is full.";
                return;
            }

            // The 10% warning does not stop recording. lastAlmostFullAlert starts at
            // DateTime.MinValue, so the first warning shows at once and later ones at most every
            // 10 minutes.
            if (drive.AvailableFreeSpace <= (drive.TotalSize * 0.1))
            {
                // to prevent spamming the dialog, only alert once every 10 minutes.
                if ((DateTime.Now - lastAlmostFullAlert) > TimeSpan.FromMinutes(10))
                {
                    dialog.Show($"Drive: {drive.Name} has less than 10% space remaining.", "SoldeNia");
                    lastAlmostFullAlert = DateTime.Now;
                }
            }

            // A fresh DirectoryInfo is created because DirectoryInfo caches Exists, and the stored
            // instance could report a stale value.
            if (!new DirectoryInfo(BlackBoxDirectory.FullName).Exists)
            {
                Error = $"Directory: {BlackBoxDirectory} does not exist.  Trying to create.";
                try
                {
                    BlackBoxDirectory.Create();
                }
                catch
                {
                    if ((DateTime.Now - noDirectoryAlert) > TimeSpan.FromMinutes(10))
                    {
                        dialog.Show($"The directory {BlackBoxDirectory} does not exist, and can't be created.\nBlackbox cannot continue recording.", "SoldeNia");
                        noDirectoryAlert = DateTime.Now;
                    }

                    Error = $"Error: Cannot create {BlackBoxDirectory}.";
                    return;
                }
            }

            // A running transport with all checks passed is the healthy state.
            if (IsStarted)
            {
                Error = "Blackbox is working correctly";
                return;
            }

            // just restart if the recording process is not started while it should (for whatever reason).
            Error = "Unknown Error.";
            // Reached only when enabled, with an input, a usable drive and folder, and no running
            // transport.
            await StopAsync();
            await StartAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Example: GBLimit 100, a 1080-high input and no transport: the codec falls back to
        /// "mpeg4", the bitrate is 4 * 3 = 12, and 100 * 8000 / 12 gives 66,666.7 seconds, about
        /// 18.5 hours.
        /// </summary>
        private void SetApproxTimeLimit()
        {
            if (StartedInput == null)
            {
                return;
            }

            float bitrate = Helpers.Encoding.GetBitrate(StartedInput.GetResolution(),
                transport?.Codec ?? "mpeg4");

            ApproxTimeLimit = TimeSpan.FromSeconds((GBLimit * 8000) / bitrate);
        }

        /// <summary>
        /// The file name follows yyyyMMdd-HHmmss-bb-channel{Id}.mp4 from the time source, so each
        /// start writes a new file and channels do not collide.
        /// </summary>
        private async Task StartAsync()
        {
            if (BlackBoxDirectory == null)
            {
                return;
            }

            IPreviewInput input = StartedInput;
            if (input == null)
            {
                Error = "Could not find input. (4)";
                return;
            }

            isStartInProgress = true;
            try
            {
                Path = new FileInfo(System.IO.Path.Combine(BlackBoxDirectory.FullName, $"{timeSource.Now():yyyyMMdd-HHmmss}-bb-channel{Id}.mp4"));
                // The encoder gets a delegate that reads Path when it is called, not a fixed
                // string. Any exception from starting is swallowed, leaving transport as it was.
                transport = await encoder.StartAsync(() => Path.FullName, input.GetMObject()).ConfigureAwait(true);
                IsStarted = true;
            }
            catch
            {
                // ignored
            }
            finally
            {
                // Always cleared, so the monitor stops reporting "Start in progress..." even after
                // a failed start.
                isStartInProgress = false;
            }

            if (transport == null)
            {
                return;
            }

            // Subscribed after each start. StopAsync unsubscribes, so repeated restarts do not
            // stack handlers.
            transport.DiskFull += Writer_DiskFull;
        }

        /// <summary>
        /// Does nothing when no transport exists. IsStarted is not changed here; the monitor's next
        /// tick reads it again from the transport state.
        /// </summary>
        private async Task StopAsync()
        {
            if (transport == null)
            {
                return;
            }

            transport.DiskFull -= Writer_DiskFull;
            await transport.StopAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Removes the oldest top-level file by creation time, one file per event. The handler is
        /// detached during the delete and attached again afterwards, even if the delete throws.
        /// </summary>
        private void Watcher_LimitExceeded(object sender, EventArgs e)
        {
            watcher.LimitExceeded -= Watcher_LimitExceeded;
            try
            {
                DirectoryInfo directory = new DirectoryInfo(System.IO.Path.Combine(BlackBoxDirectory.FullName));
                // GetFiles reads only the top level, like the size sum in FolderWatcherService.
                var orderedFiles = directory.GetFiles().OrderBy(f => f.CreationTimeUtc);
                FileInfo oldestFile = orderedFiles.FirstOrDefault();
                if (oldestFile != null)
                {
                    File.Delete(oldestFile.FullName);
                }
            }
            catch
            {
                // ignored
            }

            watcher.LimitExceeded += Watcher_LimitExceeded;
        }

        /// <summary>
        /// Check order: a valid UNC path passes at once, a path starting with \\ that fails UNC is
        /// rejected, and a local root must exist and have at least 300 MB free.
        /// </summary>
        public static bool IsPathValid(string path, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (Paths.IsValidUNCPath(path, out string _))
            {
                return true;
            }

            if (path.StartsWith(@"\\"))
            {
                errorMessage = $"Invalid UNC path: {path}\nPlease check the path and try again.";
                return false;
            }

            string drivePath = System.IO.Path.GetPathRoot(path);
            // Rejects a missing root and a root made only of slashes. Example: "\folder" has root
            // "\", which trims to empty, so it is invalid.
            if (string.IsNullOrEmpty(drivePath) || string.IsNullOrEmpty(drivePath.Trim(new[] { '/', '\\' })) ||
                !Directory.Exists(drivePath))
            {
                errorMessage = $"The drive {drivePath} is not valid. Please check the path and try again.";
                return false;
            }

            // A root that is itself a valid UNC path skips the free-space check.
            if (Paths.IsValidUNCPath(drivePath, out string _))
            {
                return true;
            }

            DriveInfo driveInfo = new DriveInfo(drivePath);
            long availableSpace = driveInfo.AvailableFreeSpace;
            // The threshold is in bytes, so 299,999,999 free bytes fails.
            if (availableSpace < 300000000)
            {
                errorMessage = $"There is less than 300MB of space on the drive {drivePath}. Please free up space to continue.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Raised by the transport subscribed in StartAsync. It only warns the user and does not
        /// stop recording.
        /// </summary>
        private void Writer_DiskFull(object sender, EventArgs e)
        {
            dialog.Show($"The drive {BlackBoxDirectory.Root} is full. Please remove some space to continue recording blackbox or switch to another drive.", "SoldeNia");
        }
    }
}
