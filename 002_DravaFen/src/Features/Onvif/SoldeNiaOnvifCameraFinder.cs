/*
 * Finds ONVIF cameras on the local network with WS-Discovery. RunAsync loops while isRunning; each
 * pass sends one multicast Probe from every IPv4 address of every usable Ethernet or Wi-Fi
 * adapter, then listens on each socket until a token shared by the pass times out or is cancelled.
 * Each reply that the regex matches becomes a camera raised through CameraFound, and
 * SearchComplete fires once all adapter searches of a pass have ended. Passes start at most once
 * per timeout, and Stop clears isRunning and cancels the current token so the running pass and its
 * wait end early.
 */
using SoldeNia.Core.Desktop.Interfaces;
using SoldeNia.WPF.Shared.EventLogs;
using SymeBex.FenreRia.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DravaFen.Features.Onvif
{
    public class SoldeNiaOnvifCameraFinder : IOnvifCameraFinder
    {
        private const string CameraPattern = "onvif://www\\.onvif\\.org/hardware/([^ ]+)[^<]*.*?onvif://www\\.onvif\\.org/name/([^ ]+)[^<]*.*?<d:XAddrs>http://([\\d\\.]+)";

        /// <summary>
        /// The WS-Discovery multicast group and port that probes are sent to.
        /// </summary>
        private const string WSMULTICASTADDRESS = "239.255.255.250";
        private const int WSMULTICASTPORT = 3702;

        private const string WSPROBEMESSAGE = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" " +
            "xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
            "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" " +
            "xmlns:tds=\"https://www.onvif.org/ver10/device/wsdl/devicemgmt.wsdl\" " +
            "xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
            "<e:Header><w:MessageID>uuid:{0}</w:MessageID>" +
            "<w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To> " +
            "<w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action></e:Header>" +
            "<e:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></e:Body></e:Envelope>";

        /// <summary>
        /// Used twice: as the lifetime of each pass's cancellation token and as the minimum time
        /// between the starts of two passes.
        /// </summary>
        private readonly TimeSpan timeout;

        /// <summary>
        /// Points at the token source of the current pass so Stop can cancel it from outside
        /// RunAsync.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Set by RunAsync, cleared by Stop or by a missing network; StartAsync uses it to avoid a
        /// second concurrent loop.
        /// </summary>
        private bool isRunning;

        public SoldeNiaOnvifCameraFinder() : this(TimeSpan.FromSeconds(10))
        {
        }

        public SoldeNiaOnvifCameraFinder(TimeSpan timeout)
        {
            this.timeout = timeout;
        }

        public event EventHandler<IOnvifCamera>? CameraFound;

        public event EventHandler? SearchComplete;

        /// <summary>
        /// Fire-and-forget wrapper: the task is discarded, so the caller does not wait for the
        /// loop, which may run until Stop.
        /// </summary>
        public void Start() => _ = StartAsync();

        public async Task StartAsync()
        {
            // A loop already running is left alone; the call returns at once instead of starting
            // another.
            if (isRunning)
            {
                return;
            }

            await RunAsync();
        }

        public void Stop()
        {
            // Clearing the flag first makes RunAsync break after the current pass instead of
            // starting a new one.
            isRunning = false;
            try
            {
                // Cancelling ends every receive loop of the pass and any wait between passes; if
                // the pass's source was already disposed, the ObjectDisposedException is swallowed
                // and a fresh source is made below.
                cancellationTokenSource?.Cancel();

                if (cancellationTokenSource?.TryReset() == true)
                {
                    return;
                }
            }
            catch (ObjectDisposedException)
            {
            }

            cancellationTokenSource = new CancellationTokenSource(timeout);
        }

        private static bool IsNetworkAvailable()
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An adapter qualifies only if it is Ethernet or Wi-Fi, is neither Down nor NotPresent,
        /// and supports IPv4.
        /// </summary>
        private static bool IsValidAdapter(NetworkInterface adapter)
        {
            return ((
                adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                &&
                (adapter.OperationalStatus != OperationalStatus.Down && adapter.OperationalStatus != OperationalStatus.NotPresent))
                &&
                (adapter.Supports(NetworkInterfaceComponent.IPv4));
        }

        /// <summary>
        /// The GUID fills the MessageID placeholder, so each probe carries a new id; Guid.Empty is
        /// refused.
        /// </summary>
        internal static byte[] NewProbeMessage(Guid messageId)
        {
            if (messageId == Guid.Empty)
            {
                throw new ArgumentException("messageId could not be Empty");
            }

            var probeMessage = string.Format(WSPROBEMESSAGE, messageId.ToString());

            // ASCII is enough because the template and a formatted GUID hold only ASCII
            // characters.
            return Encoding.ASCII.GetBytes(probeMessage);
        }

        /// <summary>
        /// Reads a camera from a WS-Discovery probe match; a reply that does not match gives null.
        /// </summary>
        internal static OnvifCamera? ParseProbeMatch(string reply)
        {
            var match = Regex.Match(reply, CameraPattern, RegexOptions.None);
            if (!match.Success)
            {
                return null;
            }

            var model = Uri.UnescapeDataString(match.Groups[1].Value);
            var name = Uri.UnescapeDataString(match.Groups[2].Value);
            var ip = Uri.UnescapeDataString(match.Groups[3].Value);
            // Continuing the example, "Cam Imaging" loses "Imaging" and the trailing space, so the
            // camera is named "Cam X100".
            name = name.Replace("Imaging", string.Empty).Trim();
            return new OnvifCamera($"{name} {model}", ip);
        }

        private async Task RunAsync()
        {
            isRunning = true;
            while (isRunning)
            {
                // Taken before the network check so the wait below measures from the start of the
                // whole pass.
                var startTime = DateTime.Now;
                // With no network the loop ends and isRunning is cleared, so a later StartAsync
                // call can search again.
                if (!IsNetworkAvailable())
                {
                    EventLogService.WriteEntry(nameof(SoldeNiaOnvifCameraFinder), $"Searching for onvif cameras failed as there is no network available.", EventLogEntryType.Information, 1);
                    isRunning = false;
                    return;
                }
                // Each pass gets its own source that cancels itself after timeout; it is disposed
                // when the loop iteration ends.
                using var searchCancellationTokenSource = new CancellationTokenSource(timeout);
                cancellationTokenSource = searchCancellationTokenSource;
                var token = searchCancellationTokenSource.Token;
                var searches = new List<Task>();
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (IsValidAdapter(adapter))
                    {
                        // Every IPv4 address of an adapter is searched separately, so an adapter
                        // with two IPv4 addresses sends two probes.
                        foreach (var unicast in adapter.GetIPProperties().UnicastAddresses.Select(x => x.Address))
                        {
                            if (unicast.AddressFamily == AddressFamily.InterNetwork)
                            {
                                searches.Add(SearchAdapterAsync(unicast, token));
                            }
                        }
                    }
                }

                try
                {
                    // Adapter searches catch their own errors, so only the pass's cancellation is
                    // expected here and is ignored.
                    await Task.WhenAll(searches);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }

                // Raised after every finished pass, also when the pass was stopped or found
                // nothing.
                this.SearchComplete?.Invoke(this, EventArgs.Empty);

                if (!isRunning)
                {
                    break;
                }

                // If we finished the search more quickly than the timeout, wait the remainder of the time to prevent
                // overworking this device
                var searchTimeElapsed = DateTime.Now - startTime;
                // Example: with a 10 s timeout and a 3 s pass, the loop waits 7 s before the next
                // pass.
                if (searchTimeElapsed < timeout)
                {
                    try
                    {
                        // The pass's token also ends this wait, at about the same moment it would
                        // end anyway because the token was started with the pass; after a cancel
                        // the loop goes on unless Stop cleared isRunning.
                        await Task.Delay(timeout - searchTimeElapsed, token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        if (!isRunning)
                        {
                            break;
                        }
                    }
                }
            }
        }

        private async Task SearchAdapterAsync(IPAddress address, CancellationToken token)
        {
            // Port 0 binds an ephemeral port on this address, which is where unicast probe matches
            // come back.
            var ipEndpoint = new IPEndPoint(address, 0);
            try
            {
                using (var client = new UdpClient(ipEndpoint) { EnableBroadcast = true })
                {
                    // Sends the multicast probe out through the interface that owns this address
                    // instead of the system default.
                    client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());

                    // A TTL of 2 keeps the probe within two hops, and turning off loopback stops
                    // this host from receiving its own probe.
                    client.Ttl = 2;
                    client.MulticastLoopback = false;

                    var multicastEndpoint = new IPEndPoint(IPAddress.Parse(WSMULTICASTADDRESS), WSMULTICASTPORT);

                    var probeMessage = NewProbeMessage(Guid.NewGuid());
                    await client.SendAsync(probeMessage, probeMessage.Length, multicastEndpoint);

                    // Receives replies until the pass's token is cancelled; one probe can get many
                    // matches, one per camera.
                    while (!token.IsCancellationRequested)
                    {
                        UdpReceiveResult receiveResult;
                        try
                        {
                            receiveResult = await client.ReceiveAsync(token);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested)
                        {
                            return;
                        }

                        // Replies that are not probe matches give null and are skipped.
                        var camera = ParseProbeMatch(Encoding.UTF8.GetString(receiveResult.Buffer));
                        if (camera != null)
                        {
                            CameraFound?.Invoke(this, camera);
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                EventLogService.WriteEntry(nameof(SoldeNiaOnvifCameraFinder),
                    $"Exception while searching for onvif cameras.{Environment.NewLine}{e}", EventLogEntryType.Warning, 1);
            }
        }
    }
}
