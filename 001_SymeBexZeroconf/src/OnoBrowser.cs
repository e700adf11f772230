/*
 * Discovers cameras with the Zeroconf library by browsing all domains, resolving them, and keeping
 * hosts that advertise a service whose name contains the device service name. The first service of
 * each host is read as text, its "key = value" lines are collected into a dictionary, and that
 * dictionary is converted to CameraInfo through JSON. A TCP address on fixed port 8888 is built
 * from the host IP. Discovery errors go to the event log, and an error saying the protocol is not
 * configured turns discovery off for the rest of the object's life.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Extensions;
using Zeroconf;

namespace SymeBex.Zeroconf;

public class OnoBrowser : IZeroConfDetector
{
    /// <summary>
    /// Cleared after the protocol-not-configured error; from then on GetCamerasAsync returns an
    /// empty list without browsing.
    /// </summary>
    private bool canUseZeroConf = true;

    public async Task<IEnumerable<CameraInfo>> GetCamerasAsync()
    {
        var newCameras = new List<CameraInfo>();
        if (!canUseZeroConf)
        {
            return newCameras;
        }

        IEnumerable<IZeroconfHost> cameras = Enumerable.Empty<IZeroconfHost>();
        // If any discovery step throws, cameras keeps its empty value and the method returns an
        // empty list.
        await Task.Run(async () =>
        {
            try
            {
                var domains = await ZeroconfResolver.BrowseDomainsAsync();
                var results = await ZeroconfResolver.ResolveAsync(domains.Select(g => g.Key));
                cameras = results.Where(r => r.Services.Select(s => s.Key).Any(k => k.Contains("SoldeNiaRayfin")));
            }
            catch (NetworkInformationException e)
            {
                // Event log writes are wrapped so a logging failure cannot escape; only this
                // message disables later discovery.
                if (e.Message.Contains("The requested protocol has not been configured into the system"))
                {
                    try
                    {
                        EventLog.WriteEntry("SoldeNia Rayfin Detection", e.ToString(), EventLogEntryType.Error);
                    }
                    catch
                    {
                        // ignored
                    }

                    canUseZeroConf = false;
                }
                else
                {
                    try
                    {
                        EventLog.WriteEntry("SoldeNia Rayfin Detection", e.ToString(), EventLogEntryType.Error);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    EventLog.WriteEntry("SoldeNia Rayfin Detection", e.ToString(), EventLogEntryType.Error);
                }
                catch
                {
                    // ignored
                }
            }
        });


        // The filter on results is lazy and is evaluated here.
        foreach (var camera in cameras)
        {
            var firstService = camera.Services.First();
            // Only the first service's text is parsed; a line such as "Name = Cam1\r" gives key
            // Name and value Cam1 after Trim.
            var matches = Regex.Matches(firstService.ToString(), "(\\w+) = (.+)");
            var results = new Dictionary<string, string>();
            foreach (Match match in matches)
            {
                results.Update(match.Groups[1].Value, match.Groups[2].Value.Trim());
            }

            try
            {
                var newCamera = JsonSerializer.Deserialize<CameraInfo>(JsonSerializer.Serialize(results));
                // Hosts without an IP address are skipped after deserialization has already run.
                if (string.IsNullOrEmpty(camera.IPAddress))
                {
                    continue;
                }

                // An IP string that does not parse throws, and the catch below skips that host.
                newCamera.TCPAddress =
                    new EthernetAddress(System.Net.IPAddress.Parse(camera.IPAddress), 8888, "");
                newCameras.Add(newCamera);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        return newCameras;
    }
}
