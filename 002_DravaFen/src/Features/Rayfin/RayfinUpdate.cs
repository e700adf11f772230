/*
 * Installs ROM updates on cameras and decides which cameras need one. RayfinUpdateService compares
 * a ROM version with the version a camera reports over REST. It also runs an external updater
 * executable on a ROM archive in the application folder and turns the updater's failure exit codes
 * into ApplicationException messages. For legacy cameras with a static network setup, it first
 * saves that setup to the camera over ADB. RayfinUpdateVM reruns the version check whenever a new
 * ROM is announced or the detected camera list changes, and offers commands to update or reboot a
 * camera.
 */
using SoldeNia.Core.Desktop.Communicators;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Helpers;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    public static class RayfinUpdateService
    {
        public static async Task<bool> IsCameraOutOfDateAsync(string cameraIP, SoldeNiaVersion romToInstall)
        {
            // An address that does not parse gives false without contacting the camera, because &&
            // short-circuits.
            return IPAddress.TryParse(cameraIP, out var ip) && await IsCameraOutOfDateAsync(ip, romToInstall);
        }
        public static async Task<bool> IsCameraOutOfDateAsync(IPAddress cameraIP, SoldeNiaVersion romToInstall)
        {
            // A missing or all-zero ROM version means there is nothing to install, so no camera is
            // reported as out of date.
            if (romToInstall == null || romToInstall == (SoldeNiaVersion)null || romToInstall == new SoldeNiaVersion(0, 0, 0, 0))
            {
                return false;
            }
            if (cameraIP == null)
            {
                return false;
            }
            // A camera running a development build is always reported as out of date, with no ROM
            // comparison.
            if (await RestHelper.RestGetAsync<string>(cameraIP, "app/version") == "DEVELOPMENT VERSION")
            {
                return true;
            }

            _ = SoldeNiaVersion.TryParse(await RestHelper.RestGetAsync<string>(cameraIP, "device/romversion"), out var cameraRomVersion);

            return romToInstall.CompareTo(cameraRomVersion) > 0;
        }
        public static async Task<bool> UpdateRayfinAsync(string cameraIP, bool isLegacy = false)
        {
            // The two files are checked before the IP, so a missing updater is reported even when
            // the address is also invalid.
            if (!System.IO.File.Exists(Updater))
            {
                throw new ApplicationException("Camera updater not found");
            }
            if (!System.IO.File.Exists(Rom))
            {
                throw new ApplicationException("Camera update not found");
            }
            if (!IPAddress.TryParse(cameraIP, out var ip))
            {
                throw new ApplicationException("Camera IP address was not valid");
            }

            if (isLegacy)
            {
                Dictionary<string, string> staticConfig = [];

                bool skipStatic = false;
                try
                {
                    // If reading the network settings throws, the static-config step is skipped
                    // and the update still runs.
                    staticConfig = await RestHelper.RestGetAsync<Dictionary<string, string>>(ip, "network/get");
                }
                catch (Exception)
                {
                    skipStatic = true;
                }
                if (!skipStatic)
                {
                    try
                    {
                        var config = JsonSerializer.Serialize(staticConfig, new JsonSerializerOptions
                        {
                            WriteIndented = true
                        });
                        // The config is saved to the camera only when IsStatic is exactly the
                        // string "True".
                        if (staticConfig.TryGetValue("IsStatic", out var option) && option == "True")
                        {
                            // The JSON is wrapped in single quotes for the remote shell, so each
                            // embedded quote becomes '\'' (close the quote, add an escaped quote,
                            // reopen). For example, it's is sent as it'\''s.
                            ADB.Shell("echo '" + config.Replace("'", "'\\''") + "' > /data/local/tmp/staticConfig.json", ip);
                        }
                    }
                    catch (Exception e)
                    {
                        throw new ApplicationException("Could not push update to camera.\n" + e);
                    }
                }
            }
            // The updater runs on a pool thread so that waiting for the external process does not
            // block the caller.
            await Task.Run(() =>
            {
                try
                {
                    // Both paths are quoted so that spaces in the install folder survive; the
                    // arguments are the ROM archive followed by the camera address.
                    int result = SystemCommandHelper.RunProcessHiddenAndWait($"\"{Updater}\"", $"\"{Rom}\" {cameraIP}", out string output);
                    // Exit codes 1 and above 3 are explained from the output, and codes 2 and 3
                    // have fixed messages. Any other code, meaning zero or negative, counts as
                    // success.
                    if (result == 1 || result > 3)
                    {
                        const string headerRegex = @"Welcome to (\w+) Updater - ([^\n]+)";
                        const string installingRegex = @"You are installing (\w+) ROM ([^\n]+)";

                        var updaterVersion = "Unknown";
                        var romVersion = "Unknown";

                        var headerMatch = Regex.Match(output, headerRegex);
                        if (headerMatch.Success)
                        {
                            // Group 2 is the rest of the header line after " - ", which is shown
                            // as the updater version.
                            updaterVersion = headerMatch.Groups[2].Value;
                        }
                        var installingMatch = Regex.Match(output, installingRegex);
                        if (installingMatch.Success)
                        {
                            romVersion = installingMatch.Groups[2].Value;
                        }

                        // Keeps the output from the first "Updating camera at" onward. If that
                        // text is missing, IndexOf gives -1, the range throws, and the outer catch
                        // reports that exception's message instead.
                        var strip = output[output.IndexOf("Updating camera at")..];
                        // Lines about pushed files are blanked, and newlines are swapped for a
                        // [NL] marker so the whitespace collapse below cannot merge lines.
                        strip = Regex.Replace(
                            strip,
                            @"Pushing file ([^\r]+)",
                            m => string.Empty
                        ).Replace("\n", "[NL]");

                        // Runs of whitespace become one space, each adjacent [NL] pair becomes
                        // one, and the markers are turned back into newlines.
                        strip = Regex.Replace(strip, @"\s\s+", " ").Replace("[NL][NL]", "[NL]").Replace("[NL]", "\n");

                        throw new ApplicationException($"Rayfin Updater Version: {updaterVersion}\nROM version: {romVersion}\n{strip}" + "\n");

                    }
                    if (result == 2)
                    {
                        throw new ApplicationException("Update package not found\n");
                    }
                    if (result == 3)
                    {
                        throw new ApplicationException("Invalid license found on camera. Please contact support@northwind.example\n");
                    }
                }
                catch (Exception e)
                {
                    // Every exception thrown in the block, including the three above, is rewrapped
                    // here. The caller therefore sees one ApplicationException that starts with
                    // "Error updating camera." and carries the inner message.
                    throw new ApplicationException("Error updating camera.\n" + e.Message);
                }
            });
            return true;
        }

        /// <summary>
        /// Static initializers run in textual order, so BaseAddress is set before Rom and Updater
        /// are built from it.
        /// </summary>
        private static readonly string BaseAddress = AppDomain.CurrentDomain.BaseDirectory + @"SoldeNiaSoftwareUpdate";
        private static readonly string Rom = BaseAddress + @"\Rom\update.zip";
        private static readonly string Updater = BaseAddress + @"\RayfinUpdater\RayfinUpdater.exe";
    }
    public class RayfinUpdateVM : GalaSoft.MvvmLight.ObservableObject
    {
        private readonly IDialogService dialog;
        private readonly RayfinDetectionService detectionService;
        private bool isCameraUpdating;
        private GalaSoft.MvvmLight.CommandWpf.RelayCommand<RayfinCameraControlVM> restartCameraCmd;
        private GalaSoft.MvvmLight.CommandWpf.RelayCommand<RayfinCameraControlVM> updateCmd;

        public RayfinUpdateVM(RayfinRomService romService, RayfinDetectionService detectionService, IDialogService dialog)
        {
            this.detectionService = detectionService;
            this.dialog = dialog;

            // Captured by the handlers below. The second NewRomAvailable handler keeps this value
            // current, so later camera-list changes are checked against the newest announced ROM.
            var version = romService.CurrentRomVersion();
            romService.NewRomAvailable += (a, b) => _ = CheckCameraVersions(b);
            romService.NewRomAvailable += (_, v) => version = v;
            detectionService.PropertyChanged += (a, e) =>
            {
                if (e.PropertyName == nameof(detectionService.Cameras))
                {
                    // Recomputed from all cameras, so the flag stays set while any camera is still
                    // updating.
                    IsCameraUpdating = detectionService.Cameras.Any(c => c.IsUpdating);
                    _ = CheckCameraVersions(version);
                }
            };
        }

        public bool IsCameraUpdating
        {
            get { return this.isCameraUpdating; }
            set
            {
                Set(() => IsCameraUpdating, ref this.isCameraUpdating, value);
            }
        }
        public GalaSoft.MvvmLight.CommandWpf.RelayCommand<RayfinCameraControlVM> RestartCameraCmd
        {
            get
            {
                return restartCameraCmd
                    ?? (restartCameraCmd = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<RayfinCameraControlVM>(
                    (camera) =>
                    {
                        // A null control, a null camera, a null or empty address and an
                        // unparseable address all return silently. The reboot request is started
                        // but not awaited.
                        if (string.IsNullOrEmpty(camera?.Camera?.IPAddress))
                        {
                            return;
                        }
                        if (!IPAddress.TryParse(camera?.Camera?.IPAddress, out var ip))
                        {
                            return;
                        }
                        _ = RestartCameraAsync(ip);
                    }));
            }
        }
        public GalaSoft.MvvmLight.CommandWpf.RelayCommand<RayfinCameraControlVM> UpdateCmd
        {
            get
            {
                return
                    updateCmd ??
                    (updateCmd = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<RayfinCameraControlVM>(camera =>
                {
                    _ = Task.Run(async () =>
                    {
                        // Runs on a pool thread, and both flags are set before the long update
                        // starts so the view can show it at once.
                        camera.IsUpdating = true;
                        IsCameraUpdating = true;
                        try
                        {
                            // UpdateRayfinAsync only ever returns true, so after a successful
                            // update the camera stays marked as updating; this command clears the
                            // mark only on failure.
                            camera.IsUpdating = await RayfinUpdateService.UpdateRayfinAsync(camera.Camera.IPAddress.ToString(), camera.Camera.IsLegacy);
                        }
                        catch (ApplicationException a)
                        {
                            camera.IsUpdating = false;
                            // Recomputed rather than cleared, because other cameras may still be
                            // updating.
                            IsCameraUpdating = detectionService.Cameras.Any(c => c.IsUpdating);
                            dialog.ShowDialog(a.Message);
                        }
                    });
                }));
            }
        }

        private async Task CheckCameraVersions(SoldeNiaVersion ver)
        {
            // Same guard as IsCameraOutOfDateAsync: if no ROM version is known, no camera is
            // marked.
            if (ver == null || ver == (SoldeNiaVersion)null || ver == new SoldeNiaVersion(0, 0, 0, 0))
            {
                return;
            }
            // Iterates over a snapshot, so changes to the camera list during the awaits below do
            // not disturb the loop. Cameras are queried one at a time.
            foreach (var camera in detectionService.Cameras.ToList())
            {
                if (camera.Camera.IsLegacy)
                {
                    // Legacy cameras are always offered the update, without any query of their
                    // version.
                    camera.SetIsUpdateAvailable(true);
                }
                else
                {
                    camera.SetIsUpdateAvailable(await RayfinUpdateService.IsCameraOutOfDateAsync(camera.Camera.IPAddress.ToString(), ver));
                }
            }
        }

        private async Task RestartCameraAsync(IPAddress ip)
        {
            await RestHelper.RestGetAsync<Dictionary<string, string>>(ip, "/device/reboot");
        }
    }
}
