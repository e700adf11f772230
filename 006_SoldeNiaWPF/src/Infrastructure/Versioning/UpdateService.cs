using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Toasts;

namespace SoldeNia.WPF.Infrastructure.Versioning
{
    /// <summary>
    /// Asks the update server which is the newest build in a container ("dravafen-beta",
    /// "rayfinrom"...) and downloads and starts it. The server answers each question with a link
    /// to the file, whose name holds the version. Its address is the "UpdateServer" entry of the
    /// program's settings, or <see cref="DefaultServer"/> when there is none.
    /// </summary>
    public class UpdateService
    {
        public const string DefaultServer = "https://downloads.example";

        private const string DownloadFolder = "SoldeNiaSoftwareUpdate";

        private readonly string container;
        private readonly SoldeNiaVersion currentVersion;
        private readonly IToasterService toaster;
        private RelayCommand downloadUpdateCmd;
        private RelayCommand<DateTime> downloadUpdateEndDateCmd;

        public UpdateService(string container, string currentVersion, IToasterService toaster)
        {
            this.container = container;
            this.toaster = toaster;
            this.currentVersion = SoldeNiaVersion.TryParse(currentVersion, out var version) ? version : new SoldeNiaVersion();
        }

        /// <summary>
        /// Raised with the address asked when the server could not be reached or refused.
        /// </summary>
        public event EventHandler<string> VersionCheckFailed;

        /// <summary>
        /// Downloads the newest build and starts it.
        /// </summary>
        public RelayCommand DownloadUpdateCmd => downloadUpdateCmd ??= new RelayCommand(async () => await DownloadAsync(LatestRoute()));

        /// <summary>
        /// Downloads the newest build released before the date given as parameter (the end of the
        /// licence's maintenance period) and starts it.
        /// </summary>
        public RelayCommand<DateTime> DownloadUpdateEndDateCmd => downloadUpdateEndDateCmd ??= new RelayCommand<DateTime>(async end => await DownloadAsync(LatestBeforeRoute(end)));

        /// <summary>
        /// The file whose name holds the highest version; among equals, or names without a
        /// version, the one written last. Null for no files.
        /// </summary>
        public static FileInfo GetLatestVersion(IEnumerable<FileInfo> files) =>
            files?
                .OrderByDescending(f => SoldeNiaVersion.TryParse(f.Name, out var version) ? version : new SoldeNiaVersion())
                .ThenByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();

        public Task<SoldeNiaVersion> GetLatestVersionAsync() => GetVersionAsync(LatestRoute());

        /// <summary>
        /// The newest build released before <paramref name="maintenancePeriodEnd"/>.
        /// </summary>
        public Task<SoldeNiaVersion> GetLatestVersionAsync(DateTime maintenancePeriodEnd) => GetVersionAsync(LatestBeforeRoute(maintenancePeriodEnd));

        /// <summary>
        /// The newest build not above <paramref name="maximum"/>.
        /// </summary>
        public Task<SoldeNiaVersion> GetLatestVersionAsync(SoldeNiaVersion maximum) =>
            GetVersionAsync($"api/v2/getlinktolatestmax/{container}/{maximum.Major}.{maximum.Minor}.{maximum.Revision}.{maximum.Build}");

        /// <summary>
        /// Whether the newest build is newer than the running one; null when that cannot be told.
        /// </summary>
        public async Task<bool?> IsUpdateAvailableAsync() => IsNewer(await GetLatestVersionAsync());

        /// <summary>
        /// Whether a build newer than the running one was released before the end of the
        /// maintenance period; null when that cannot be told.
        /// </summary>
        public async Task<bool?> IsUpdateAvailableAsync(DateTime maintenancePeriodEnd) => IsNewer(await GetLatestVersionAsync(maintenancePeriodEnd));

        private static Uri Server()
        {
            var ioc = SimpleIoc.Default;
            if (ioc.IsRegistered<ISettingsService>()
                && ioc.GetInstance<ISettingsService>().TryLoad("UpdateServer", out string address)
                && Uri.TryCreate(address, UriKind.Absolute, out var server))
            {
                return server;
            }

            return new Uri(DefaultServer);
        }

        private bool? IsNewer(SoldeNiaVersion latest) => latest is null ? null : latest > currentVersion;

        private string LatestRoute() => $"api/getlinktolatest/{container}";

        private string LatestBeforeRoute(DateTime end) => $"api/v2/getlinktolatestbefore/{container}/{end:yyyy-MM-dd}";

        private async Task<SoldeNiaVersion> GetVersionAsync(string route)
        {
            var link = await GetLinkAsync(route);
            return link != null && SoldeNiaVersion.TryParse(FileName(link), out var version) ? version : null;
        }

        /// <summary>
        /// The link the server gives for the route, or null (and VersionCheckFailed) when it
        /// gives none.
        /// </summary>
        private async Task<string> GetLinkAsync(string route)
        {
            var url = new Uri(Server(), route).ToString();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var response = await http.GetAsync(url);
                var link = (await response.Content.ReadAsStringAsync()).Trim().Trim('"');
                if (response.IsSuccessStatusCode && link.Length > 0)
                {
                    return link;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
            }

            VersionCheckFailed?.Invoke(this, url);
            return null;
        }

        private static string FileName(string link) =>
            Uri.TryCreate(link, UriKind.Absolute, out var uri) ? Path.GetFileName(uri.LocalPath) : Path.GetFileName(link);

        /// <summary>
        /// Downloads the file the route links to into the update folder and starts it; failures
        /// are shown as a toast.
        /// </summary>
        private async Task DownloadAsync(string route)
        {
            var link = await GetLinkAsync(route);
            if (link == null)
            {
                toaster?.ShowError("The update server could not be reached.");
                return;
            }

            try
            {
                Directory.CreateDirectory(DownloadFolder);
                var file = Path.GetFullPath(Path.Combine(DownloadFolder, FileName(link)));
                using (var http = new HttpClient())
                using (var source = await http.GetStreamAsync(link))
                using (var target = File.Create(file))
                {
                    await source.CopyToAsync(target);
                }

                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                toaster?.ShowError($"The update could not be downloaded: {e.Message}");
            }
        }
    }
}
