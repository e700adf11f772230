/*
 * Discovers devices over multicast DNS with a NetServiceBrowser, which needs a local responder
 * process started by StartServer first. GetDevices attaches a temporary handler that resolves each
 * found service, turns its TXT record into a string dictionary with the first address under "IP",
 * and collects results until the last service of a batch resolves or the timeout cancels the wait.
 * GetCamerasAsync converts those dictionaries to CameraInfo objects. A constructor-attached
 * handler starts monitoring every found service, and the finalizer stops the responder and
 * disposes the browser.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Extensions;
using ZeroconfService;

namespace SymeBex.Zeroconf;

public class Browser : IZeroConfDetector
{
    public Browser()
    {
        nsBrowser.AllowApplicationForms = true;
        nsBrowser.AllowMultithreadedCallbacks = true;
        // This handler stays attached for the object's lifetime, so every search, including the
        // ones GetDevices runs, also starts monitoring each found service.
        nsBrowser.DidFindService += NsBrowser_DidFindService;
    }

    ~Browser()
    {
        // Runs only when the object is collected; the responder keeps running until then unless
        // StopServer is called.
        StopServer();
        nsBrowser.Dispose();
    }

    /// <summary>
    /// Null until StartServer runs and again after StopServer; GetDevices and Search throw while it
    /// is null.
    /// </summary>
    private Process server;
    private readonly NetServiceBrowser nsBrowser = new();
    public event EventHandler<Dictionary<string, string>> DeviceFound;

    public async Task<IEnumerable<CameraInfo>> GetCamerasAsync()
    {
        // Round-trips through JSON, so TXT keys become CameraInfo only where they match its JSON
        // property names; other keys are ignored by default deserialization.
        return new List<CameraInfo>(JsonSerializer.Deserialize<IEnumerable<CameraInfo>>(
            JsonSerializer.Serialize(await GetDevices())));
    }

    public Task<IEnumerable<Dictionary<string, string>>> GetDevices()
    {
        return GetDevices("_SoldeNiaRayfin._tcp");
    }

    /// <summary>
    /// Throws unless StartServer has run. The returned task completes once a resolve finishes
    /// after the last service of a batch is found, or with whatever was collected once the
    /// 2-second resolve timeout passes with no new service found.
    /// </summary>
    public async Task<IEnumerable<Dictionary<string, string>>> GetDevices(string type)
    {
        if (server == null)
        {
            throw new Exception("Start server before trying to find devices");
        }

        // A concurrent bag because multithreaded callbacks are enabled, so resolve callbacks may
        // add from other threads.
        var devices = new ConcurrentBag<Dictionary<string, string>>();
        var isFinal = false;

        var tcs = new TaskCompletionSource<bool>();
        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // Cancellation completes the wait rather than failing the call; each found service calls
        // CancelAfter below, restarting this 2-second window, so a search that keeps finding
        // services keeps waiting.
        timeout.Token.Register(() => tcs.TrySetCanceled());

        // isFinal is set before the resolve starts, so it reflects the latest batch flag seen by
        // the time a resolve callback runs, not the service that callback belongs to.
        NetServiceBrowser.ServiceFound serviceFoundHandler = (a, service, moreComing) =>
        {
            isFinal = !moreComing;
            service.DidResolveService += s =>
            {
                {
                    s.StartMonitoring();

                    var newDevice = ParseTXT(s.TXTRecordData);
                    // Only the first resolved address is stored; a service with no addresses
                    // yields a dictionary without an IP entry.
                    if (s.Addresses.Count > 0)
                    {
                        var ip = s.Addresses[0].ToString();
                        newDevice.Update("IP", ip);
                    }

                    devices.Add(newDevice);

                    if (isFinal)
                    {
                        tcs.TrySetResult(true);
                    }
                }
            };

            // Each service gets its own 2-second resolve limit, separate from the overall timeout.
            service.ResolveWithTimeout(2);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
        };
        nsBrowser.DidFindService += serviceFoundHandler;
        try
        {
            nsBrowser.SearchForService(type, "");
        }
        catch
        {
            // A failed search, like the timeout, cancels the task, and the cancellation is
            // swallowed below so the method returns whatever was collected.
            tcs.TrySetCanceled();
        }

        try
        {
            await tcs.Task;
        }
        catch (TaskCanceledException)
        {
        }

        // Stops monitoring, then detaches the handler so later searches do not add to this call's
        // results, then clears the found list before returning the bag.
        nsBrowser.foundServices.ForEach(s => s.StopMonitoring());
        nsBrowser.DidFindService -= serviceFoundHandler;
        nsBrowser.foundServices.Clear();
        return devices;
    }

    public void Search()
    {
        Search("_SoldeNiaRayfin._tcp");
    }

    public void Search(string type)
    {
        if (server == null)
        {
            throw new Exception("Start server before trying to find devices");
        }

        nsBrowser.SearchForService(type, "");
    }

    public void StartServer()
    {
        StartServer("mDNSResponder.exe");
    }

    public void StartServer(string mdnsResponderPath)
    {
        var psi = new ProcessStartInfo(mdnsResponderPath)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            Arguments = "-server "
        };
        // Starts the responder in server mode with no window; the handle is kept so StopServer can
        // kill it.
        server = Process.Start(psi);
    }

    public void StopServer()
    {
        // Returns early when no responder was started or it was already stopped.
        if (server == null)
        {
            return;
        }

        if (!server.HasExited)
        {
            server?.Kill();
        }

        server.Dispose();
        server = null;
    }

    private static Dictionary<string, string> ParseTXT(byte[] data)
    {
        // Each value's bytes are decoded as UTF-8; the ContainsKey branch makes a repeated key
        // keep the later value instead of throwing from Add.
        var records = NetService.DictionaryFromTXTRecordData(data);
        var newDictionary = new Dictionary<string, string>();
        foreach (DictionaryEntry a in records)
        {
            var newKey = (string)a.Key;
            var dataBytes = (byte[])a.Value;
            var newValue = Encoding.UTF8.GetString(dataBytes);
            if (newDictionary.ContainsKey(newKey))
            {
                newDictionary[newKey] = newValue;
            }
            else
            {
                newDictionary.Add(newKey, newValue);
            }
        }

        return newDictionary;
    }

    private void NsBrowser_DidFindService(NetServiceBrowser browser, NetService service, bool moreComing)
    {
        service.StartMonitoring();
    }
}
