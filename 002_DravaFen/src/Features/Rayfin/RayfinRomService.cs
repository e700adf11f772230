/*
 * Tracks Rayfin ROM zip files in a local folder, reads each ROM's version from the build.prop
 * inside the archive, asks a remote update service whether a newer ROM exists, and downloads it.
 * The constructor fills a table that maps an application abbreviation and app version to the
 * highest ROM version that app accepts, then starts a background check that sets
 * IsUpdateAvailable. Outside In_Field deployments, GetMaximumRayfinVersion picks the table entry
 * for the running app's major.minor, and both the check and the download cap the ROM version by
 * it. A download writes update.zip into the ROM folder and reports progress through the
 * dispatcher. When it completes, the handler reads the new file's version, raises NewRomAvailable
 * and refreshes CurrentVersion.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Toasts;
using DravaFen.Helpers;
using DravaFen.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    public class RayfinRomService : ObservableObject
{
#pragma warning disable IDE0060 // Remove unused parameter
    /// <summary>
    /// myVersion is the running application's version. GetMaximumRayfinVersion matches its major
    /// and minor against the table keys, and log messages include it.
    /// </summary>
    public RayfinRomService(IDispatcher dispatcher, SoldeNiaVersion myVersion, IDialogService dialog)
    {
        this.dispatcher = dispatcher;
        this.myVersion = myVersion;
        this.dialog = dialog;
        // envService is already set here because field initializers run before the constructor
        // body.
        string containerSuffix = EnvironmentHelpers.ContainerSuffix(envService.DeploymentEnvironment);
        // The same container name is passed to UpdateService for the check and placed in the
        // download URL, so both talk about the same ROM set.
        container = $"rayfinrom{containerSuffix}";

        // Each entry means: this application at this major.minor accepts ROMs up to the value's
        // major.minor. GetMaximumRayfinVersion falls back to MatchedRayfinVersion.Last(), so the
        // order of these Add calls is relied upon.
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 7, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 1, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 8, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("Blackbox", new SoldeNiaVersion(1, 2, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("Stream", new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("StreamDrametix", new SoldeNiaVersion(4, 6, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 9, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 3, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("StreamDrametix", new SoldeNiaVersion(4, 7, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 3, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 10, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 4, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("RayfinControl", new SoldeNiaVersion(4, 0, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 4, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 11, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 5, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("Stream", new SoldeNiaVersion(4, 3, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 5, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("Blackbox", new SoldeNiaVersion(1, 3, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 5, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("RayfinControl", new SoldeNiaVersion(4, 1, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 5, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 12, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 6, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("StreamDrametix", new SoldeNiaVersion(4, 8, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 6, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("Stream", new SoldeNiaVersion(4, 4, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 6, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 13, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 7, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 14, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 8, 0, envService.DeploymentEnvironment));
        MatchedRayfinVersion.Add(("DVR+", new SoldeNiaVersion(7, 15, 0, envService.DeploymentEnvironment)), new SoldeNiaVersion(4, 9, 0, envService.DeploymentEnvironment));
        // Runs on a thread-pool thread and is not awaited, so the constructor returns before the
        // check ends. IsUpdateAvailable, CurrentVersion and LatestVersion change later, off the UI
        // thread.
        _ = Task.Run(async () => IsUpdateAvailable = await GetIsUpdateAvailableAsync());

    }

    private readonly string container;
    private readonly IDialogService dialog;
    private readonly IDispatcher dispatcher;
    /// <summary>
    /// Resolved from the service locator when the field is initialized, not passed in through the
    /// constructor.
    /// </summary>
    private readonly EnvironmentService envService = SimpleIoc.Default.GetInstance<EnvironmentService>();
    private readonly SoldeNiaVersion myVersion;

    /// <summary>
    /// Key is (application abbreviation, app version); value is the maximum ROM version for that
    /// app version.
    /// </summary>
    public Dictionary<(string, SoldeNiaVersion), SoldeNiaVersion> MatchedRayfinVersion { get; } = [];

    /// <summary>
    /// A relative path, so it resolves against the process's current directory. Downloads land here
    /// as update.zip, next to any other ROM zips.
    /// </summary>
    private const string RomFolder = "SoldeNiaSoftwareUpdate/Rom";
    private const string VersionNumberPattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?";
    /// <summary>
    /// 0.0.0 stands for "no known version": no local ROM, an unreadable ROM, or no cap from
    /// GetMaximumRayfinVersion.
    /// </summary>
    private readonly SoldeNiaVersion defaultVersion = new SoldeNiaVersion(0, 0, 0, DeploymentEnvironments.In_Field);
    private int downloadProgress;
    private RelayCommand? downloadRomCmd;
    private bool hasDownloadFailed;
    private bool isDownloading;
    private bool isUpdateAvailable;
    private string currentVersion = "Unknown";
    private string latestVersion = "Unknown";

    public event EventHandler<SoldeNiaVersion>? NewRomAvailable;

    public string CurrentVersion { get => this.currentVersion; private set => Set(nameof(CurrentVersion), ref this.currentVersion, value); }
    public int DownloadProgress { get => this.downloadProgress; set => Set(nameof(DownloadProgress), ref this.downloadProgress, value); }
    /// <summary>
    /// Created lazily once and then reused. Re-entry is stopped inside DownloadRomUpdateAsync by
    /// its IsDownloading check.
    /// </summary>
    public RelayCommand DownloadRomCmd => this.downloadRomCmd ??= new RelayCommand(async () => await DownloadRomUpdateAsync(), !IsDownloading);
    public bool HasDownloadFailed { get => this.hasDownloadFailed; private set => Set(nameof(HasDownloadFailed), ref this.hasDownloadFailed, value); }
    public bool IsDownloading { get => this.isDownloading; set => Set(nameof(IsDownloading), ref this.isDownloading, value); }
    public bool IsUpdateAvailable { get => this.isUpdateAvailable; set => Set(nameof(IsUpdateAvailable), ref this.isUpdateAvailable, value); }
    public string LatestVersion { get => this.latestVersion; private set => Set(nameof(LatestVersion), ref this.latestVersion, value); }

    /// <summary>
    /// Returns null for a non-.zip file, for a zip with no readable rayfin.rom.version line, or
    /// when that value does not parse as a SoldeNiaVersion.
    /// </summary>
    public static SoldeNiaVersion? GetRomVersion(FileInfo rom)
    {
        if (!rom.Extension.Equals(".zip", StringComparison.InvariantCultureIgnoreCase))
        {
            return null;
        }
        // The capture takes everything after the equals sign up to the end of that line.
        string version = GetBuildPropFromROM(rom, "rayfin\\.rom\\.version=(.+)");
        if (string.IsNullOrEmpty(version))
        {
            return null;
        }
        if (!SoldeNiaVersion.TryParse(version, out SoldeNiaVersion? romVersion))
        {
            return null;
        }

        return romVersion;
    }

    /// <summary>
    /// Returns defaultVersion when the folder is missing, holds no zips, or the chosen zip has no
    /// readable version. Among several zips, the one UpdateService.GetLatestVersion picks is used.
    /// </summary>
    public SoldeNiaVersion CurrentRomVersion()
    {
        if (!Directory.Exists(RomFolder))
        {
            return this.defaultVersion;
        }

        string[] romFiles = Directory.GetFiles(RomFolder, "*.zip");

        if (!romFiles.Any())
        {
            return this.defaultVersion;
        }
        return GetRomVersion(UpdateService.GetLatestVersion(
        romFiles.Select(f => new FileInfo(f)))
        ) ?? this.defaultVersion;
    }

#pragma warning restore IDE0060 // Remove unused parameter
    public async Task DownloadRomUpdateAsync()
    {
        // A second call while a download runs does nothing. The flag is only set after the old
        // file is removed below.
        if (IsDownloading)
        {
            return;
        }

        FileInfo updateFile = new FileInfo($"{RomFolder}/update.zip");
        if (updateFile.Exists)
        {
            bool isDeleted = false;
            // Up to six delete attempts, waiting one second after each failure, in case the file
            // is still held open.
            for (int attempt = 0; attempt <= 5; attempt++)
            {
                try
                {
                    updateFile.Delete();
                    isDeleted = true;
                    break;
                }
                catch
                {
                    await Task.Delay(1000);
                }
            }
            if (!isDeleted)
            {
                dialog.ShowDialog("Unable to remove the old Rayfin update. Please try again or restart the software. If the problem persists please contact SoldeNia support.", "SoldeNia", MessageBoxButton.OK);
                return;
            }
        }

        IsDownloading = true;
        HasDownloadFailed = false;
        // The download server is the "UpdateServer" setting, as for the program's own updates.
        string server = SimpleIoc.Default.IsRegistered<ISettingsService>() && SimpleIoc.Default.GetInstance<ISettingsService>().TryLoad("UpdateServer", out string address) ? address : "https://downloads.example";
        using (HttpClient http = new HttpClient { BaseAddress = new Uri(server) })
        {
            string? link;
            // In In_Field this is the 0.0.0 default, so the branch below uses the uncapped
            // endpoint.
            SoldeNiaVersion maxVer = GetMaximumRayfinVersion();
            try
            {
                if (maxVer != null && maxVer > defaultVersion)
                {
                    // The query sets the last two parts to 99999. For example, a maximum of 4.5.0
                    // requests .../rayfinrom{suffix}/4.5.99999.99999.
                    HttpResponseMessage getLink = await http.GetAsync($"/api/v2/getlinktolatestmax/{container}/{maxVer.Major}.{maxVer.Minor}.99999.99999");
                    // The response body is used as the download link as it is.
                    link = await getLink.Content.ReadAsStringAsync();
                }
                else
                {
                    HttpResponseMessage getLink = await http.GetAsync($"/api/getlinktolatest/{container}");
                    link = await getLink.Content.ReadAsStringAsync();
                }

            }
            catch (Exception x)
            {
                // Any request or read error resets the flags so the UI shows a failure and the
                // command can run again.
                Console.WriteLine(x);
                IsDownloading = false;
                HasDownloadFailed = true;
                DownloadProgress = 0;
                return;
            }
            FileDownloadService fileService = new FileDownloadService();
            if (!Directory.Exists(RomFolder))
            {
                Directory.CreateDirectory(RomFolder);
            }

            // Progress values are applied through the dispatcher so DownloadProgress changes on
            // the dispatcher's thread.
            fileService.ProgressChanged += (_, e) =>
            {
                dispatcher.Invoke(() => DownloadProgress = e);
            };

            // Success is judged by reading a version back out of the downloaded update.zip. A file
            // without one counts as a failed download.
            fileService.DownloadCompleted += (_, __) =>
            {
                SoldeNiaVersion? ver = GetRomVersion(updateFile);
                IsDownloading = false;
                if (ver == null)
                {
                    HasDownloadFailed = true;
                    DownloadProgress = 0;
                    return;
                }
                // Clears the update flag and announces the new ROM's version. CurrentVersion is
                // then refreshed through the same formatting as LatestVersion.
                IsUpdateAvailable = false;
                NewRomAvailable?.Invoke(this, ver);
                Match match = Regex.Match(ver?.ToString(), VersionNumberPattern);
                if (match.Success)
                {
                    this.CurrentVersion = GetDisplayVersion(match);
                }
            };

            fileService.DownloadFailed += (_, __) =>
            {
                IsDownloading = false;
                HasDownloadFailed = true;
                DownloadProgress = 0;
            };

            // The outcome arrives only through the three handlers above, which must be attached
            // before this call to catch its events.
            await fileService.DownloadFileAsync(link, updateFile.FullName, TimeSpan.FromSeconds(5));
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Scans every entry whose file name is build.prop, in any folder of the archive. It returns
    /// capture group 1 of the first one matching the pattern. An empty string means no match, and
    /// any exception opening or reading the zip is logged and ends as an empty string too.
    /// </summary>
    private static string GetBuildPropFromROM(FileInfo romfile, string pattern)
    {
        try
        {
            using (var archive = ZipFile.Open(romfile.FullName, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    if (entry.Name == "build.prop")
                    {
                        string txt = new StreamReader(entry.Open()).ReadToEnd();
                        Match match = Regex.Match(txt, pattern);
                        if (match.Success)
                        {
                            return match.Groups[1].Value;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
        return string.Empty;
    }
    private string GetDisplayVersion(Match match)
    {
        if (envService.DeploymentEnvironment == DeploymentEnvironments.QA)
        {
            return $"v{match.Groups[1]}.{match.Groups[2]}.{match.Groups[3]}";
        }
        return "v" + match.Value;
    }

    /// <summary>
    /// Formats a parsed version. The 0.0.0 default becomes "Unknown". QA shows three parts, and
    /// other environments add Build as a fourth part.
    /// </summary>
    private string GetDisplayVersion(SoldeNiaVersion ver)
    {
        if (ver == this.defaultVersion)
        {
            return "Unknown";
        }
        if (envService.DeploymentEnvironment == DeploymentEnvironments.QA)
        {
            return $"v{ver.Major}.{ver.Minor}.{ver.Revision}";
        }
        return $"v{ver.Major}.{ver.Minor}.{ver.Revision}.{ver.Build}";
    }

    /// <summary>
    /// Sets CurrentVersion first so the local version is shown even when the check cannot reach the
    /// network. It returns true only when a parsed latest version is newer than the local one.
    /// </summary>
    private async Task<bool> GetIsUpdateAvailableAsync()
    {
        SoldeNiaVersion maxVersion = defaultVersion;
        SoldeNiaVersion current = CurrentRomVersion();
        CurrentVersion = GetDisplayVersion(current);
        // Offline, LatestVersion is reset to "Unknown" and no update is reported.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            LatestVersion = "Unknown";
            // If no network available, we can't check for updates. lets log and return false.
            EventLogService.WriteEntry("RayfinRomService", "GetIsUpdateAvailableAsync", $"Warning: {SKUService.ApplicationAbbrev} version {myVersion} unable to check for Rom updates in the absence of a network connection.", EventLogEntryType.Warning, 1);
            return false;
        }

        // The lookup for the newest ROM is done by UpdateService, given the container and the
        // local version string.
        UpdateService updateSvc = new UpdateService(container, current.ToString(), SimpleIoc.Default.GetInstance<IToasterService>());

        string? updateVersion = string.Empty;
        // USE RAYFIN MATCHED VERSION TO FIND lATEST ROM COMPATIBLE WITH SoldeNia APP
        if (this.envService.DeploymentEnvironment != DeploymentEnvironments.In_Field)
        {
            // Outside In_Field this is the table's cap for the running app, so the query below is
            // limited to that ROM major.minor.
            maxVersion = GetMaximumRayfinVersion();
            if (maxVersion != null && maxVersion > defaultVersion)
            {
#pragma warning disable IDE1005 // Simplify conditional expression
                // Same 99999 upper bound as the download request. A cap of 4.6.0 asks for the
                // latest at or below 4.6.99999.99999.
                updateVersion = (await updateSvc.GetLatestVersionAsync(new SoldeNiaVersion(maxVersion.Major, maxVersion.Minor, 99999, 99999, envService.DeploymentEnvironment)))?.ToString();
#pragma warning restore IDE1005
            }
            else
            {
                // Without a usable cap, the uncapped latest version is requested and the event is
                // logged.
                updateVersion = (await updateSvc.GetLatestVersionAsync())?.ToString();
                EventLogService.WriteEntry("RayfinRomService", "GetIsUpdateAvailableAsync", $"Warning: {SKUService.ApplicationAbbrev} version {myVersion} found it's max Rayfin version to be null and will allow download of {updateVersion}\nIt searched for {SKUService.ApplicationAbbrev} and version {myVersion.Major}.{myVersion.Minor}.x", EventLogEntryType.Warning, 1);

            }
        }
        else
        {
            updateVersion = (await updateSvc.GetLatestVersionAsync())?.ToString();
        }

        // LatestVersion keeps its previous text when the service gives nothing or "Unknown".
        if (!string.IsNullOrEmpty(updateVersion) && updateVersion != "Unknown")
        {
            Match match = Regex.Match(updateVersion, VersionNumberPattern);
            if (match.Success)
            {
                this.LatestVersion = GetDisplayVersion(match);
            }
            else
            {
                this.LatestVersion = "v" + updateVersion;
            }
        }

        // A missing or unparseable latest version means no update.
        if (!SoldeNiaVersion.TryParse(updateVersion, out SoldeNiaVersion? latestVer))
        {
            return false;
        }
        if (this.envService.DeploymentEnvironment != DeploymentEnvironments.In_Field && maxVersion != null && maxVersion > defaultVersion)
        {

            // Only logs when the returned version exceeds the cap in both major and minor. The
            // result below is still returned unchanged.
            if (latestVer.Major > maxVersion.Major && latestVer.Minor > maxVersion.Minor)
            {
                EventLogService.WriteEntry("RayfinRomService", "GetIsUpdateAvailableAsync", $"Warning: {SKUService.ApplicationAbbrev} version {myVersion} has a maximum Rayfin version of {maxVersion} but will allow download of {latestVer}\nTry https://downloads.example/api/v2/getlinktolatestmax/rayfinrom/{maxVersion.Major}.{maxVersion.Minor}.99999.99999 in a browser", EventLogEntryType.Warning, 1);
            }
        }
        // With no local ROM, current is the 0.0.0 default, so any parsed server version is
        // compared against that.
        return current < latestVer;
    }

    /// <summary>
    /// In In_Field there is no cap, and the 0.0.0 default is returned. Otherwise the first key with
    /// the app's abbreviation and the same major.minor wins; for example, DVR+ 7.12.x gives 4.6.0.
    /// </summary>
    private SoldeNiaVersion GetMaximumRayfinVersion()
    {
        if (this.envService.DeploymentEnvironment == DeploymentEnvironments.In_Field)
        {
            return this.defaultVersion;
        }

        var k = MatchedRayfinVersion.Keys.FirstOrDefault(
            k => k.Item1 == SKUService.ApplicationAbbrev
            && k.Item2.Major == myVersion.Major 
            && k.Item2.Minor == myVersion.Minor);  
        if (k == default)
        {
            // The table is filled in the constructor, so Last() always has an entry to report.
            EventLogService.WriteEntry("RayfinRomService", "GetMaximumRayfinVersion", $"Warning: {SKUService.ApplicationAbbrev} version {myVersion} found no matched rayfin version.\nLast Entry: {MatchedRayfinVersion.Last().Key} => {MatchedRayfinVersion.Last().Value}", EventLogEntryType.Warning, 1);
            // Tries the previous minor version of the same app. For example, DVR+ 7.16 would use
            // the 7.15 entry and get 4.9.0.
            k = MatchedRayfinVersion.Keys.FirstOrDefault(
            k => k.Item1 == SKUService.ApplicationAbbrev
            && k.Item2.Major == myVersion.Major
            && k.Item2.Minor == myVersion.Minor -1);
            if (k != default)
            {
                return MatchedRayfinVersion[k];
            }
            // With neither match, the value of the last table entry is used as the cap.
            return MatchedRayfinVersion.Last().Value;
        }
        return MatchedRayfinVersion[k];
    }
}
}
