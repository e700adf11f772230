/*
 * Asks an ONVIF camera for the RTSP address of its first media profile and returns it with the
 * caller's credentials in the authority, or null when the camera cannot be reached, cannot be
 * created, or returns an address that does not split as expected. The work runs on the thread pool
 * and errors passed to the callbacks are ignored.
 */
using Onvif.Core.Client;
using Onvif.Core.Client.Common;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    public class OnvifCoreRTSPGrabber : IRTSPGrabber
    {
        public Task<Uri?> GetRTSPUriAsync(string username, string password, string ipAddress)
        {
            return Task.Run<Uri?>(async () =>
            {
                var account = new Account(ipAddress, username, password);
                var camera = new Camera(account);

                var isConnected = await camera.Testing(account, ex => { });

                if (!isConnected)
                    return null;

                var cam = Camera.Create(account, ex => { });

                if (cam == null)
                    return null;

                var streamSetup = new StreamSetup()
                {
                    Stream = StreamType.RTPUnicast,
                    Transport = new Transport()
                    {
                        Protocol = TransportProtocol.UDP
                    }
                };

                var profile = (await cam.Media.GetProfilesAsync()).Profiles.FirstOrDefault();
                var streamURI = await cam.Media.GetStreamUriAsync(streamSetup, profile!.token);

                // Build URI with username and password in the authority component
                var parts = Regex.Split(streamURI.Uri, "rtsp://");

                if (parts.Length == 2)
                    return new Uri($"rtsp://{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(password)}@{parts[1]}");

                return null;
            });
        }
    }
}
