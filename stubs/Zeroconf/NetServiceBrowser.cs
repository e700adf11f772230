// Stand-in for the ZeroconfService package (Bonjour-style NetServiceBrowser/NetService; not served by any
// registry): mDNS browsing and resolving handed on to Makaretu.Dns.Multicast. Nothing is sent until
// SearchForService is called.
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;

namespace ZeroconfService
{
    public class NetServiceBrowser : IDisposable
    {
        public delegate void ServiceFound(NetServiceBrowser browser, NetService service, bool moreComing);

        private readonly List<DomainName> searchedTypes = new();
        private MulticastService mdns;

        /// <summary>Services found so far; callers may clear it to start over.</summary>
        public List<NetService> foundServices = new();

        public event ServiceFound DidFindService;

        // Callbacks always come on worker threads here; both flags are only kept.
        public bool AllowApplicationForms { get; set; }

        public bool AllowMultithreadedCallbacks { get; set; }

        /// <summary>Sends a PTR query for the type ("_x._tcp") in the domain ("" means "local").</summary>
        public void SearchForService(string type, string domain)
        {
            var name = new DomainName($"{type.TrimEnd('.')}.{(string.IsNullOrEmpty(domain) ? "local" : domain.TrimEnd('.'))}");
            lock (searchedTypes)
            {
                if (!searchedTypes.Contains(name))
                    searchedTypes.Add(name);
            }
            Start();
            mdns.SendQuery(name, DnsClass.IN, DnsType.PTR);
        }

        public void Dispose()
        {
            mdns?.Stop();
            mdns?.Dispose();
            mdns = null;
        }

        internal void Query(DomainName name, DnsType type) => mdns?.SendQuery(name, DnsClass.IN, type);

        private void Start()
        {
            if (mdns != null)
                return;
            mdns = new MulticastService();
            mdns.AnswerReceived += OnAnswer;
            mdns.Start();
        }

        /// <summary>
        /// Found services are never dropped and no removal is reported here, while the package
        /// reports services that go away through DidRemoveService.
        /// </summary>
        private void OnAnswer(object sender, MessageEventArgs e)
        {
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            var found = new List<NetService>();
            lock (searchedTypes)
            {
                foreach (var ptr in records.OfType<PTRRecord>().Where(r => searchedTypes.Contains(r.Name)))
                {
                    lock (foundServices)
                    {
                        if (foundServices.Any(s => s.InstanceName == ptr.DomainName))
                            continue;
                        var service = new NetService(this, ptr.DomainName);
                        foundServices.Add(service);
                        found.Add(service);
                    }
                }
            }

            List<NetService> all;
            lock (foundServices)
                all = foundServices.ToList();
            foreach (var service in all)
                service.Take(records, e.RemoteEndPoint.Address);

            for (int i = 0; i < found.Count; i++)
                DidFindService?.Invoke(this, found[i], i < found.Count - 1);
        }
    }

    public class NetService
    {
        public delegate void ServiceResolved(NetService service);

        private readonly NetServiceBrowser browser;
        private DomainName target;
        private bool resolving;
        private bool monitoring;
        private bool hasTxt;

        internal NetService(NetServiceBrowser browser, DomainName instanceName)
        {
            this.browser = browser;
            InstanceName = instanceName;
        }

        public event ServiceResolved DidResolveService;

        /// <summary>Resolved addresses, IPv4 first.</summary>
        public List<IPAddress> Addresses { get; } = new();

        /// <summary>The TXT record in DNS wire form (length-prefixed strings).</summary>
        public byte[] TXTRecordData { get; private set; } = Array.Empty<byte>();

        internal DomainName InstanceName { get; }

        /// <summary>Raises DidResolveService once the host and address are known, if within the timeout.</summary>
        public void ResolveWithTimeout(int seconds)
        {
            lock (this)
                resolving = true;
            if (!TryFinishResolve())
            {
                browser.Query(InstanceName, DnsType.SRV);
                browser.Query(InstanceName, DnsType.TXT);
            }
            _ = Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
            {
                lock (this)
                    resolving = false;
            });
        }

        /// <summary>While monitoring, later TXT answers replace TXTRecordData.</summary>
        public void StartMonitoring() => monitoring = true;

        public void StopMonitoring() => monitoring = false;

        /// <summary>Entries of TXT wire data: "key=value" gives key to the value's bytes, a bare "key" gives an empty array.</summary>
        public static IDictionary DictionaryFromTXTRecordData(byte[] txtRecordData)
        {
            var result = new Hashtable();
            for (int i = 0; txtRecordData != null && i < txtRecordData.Length;)
            {
                int length = txtRecordData[i++];
                var entry = txtRecordData.AsSpan(i, Math.Min(length, txtRecordData.Length - i));
                i += length;
                int eq = entry.IndexOf((byte)'=');
                if (eq == 0 || entry.Length == 0)
                    continue;
                if (eq < 0)
                    result[Encoding.UTF8.GetString(entry)] = Array.Empty<byte>();
                else
                    result[Encoding.UTF8.GetString(entry[..eq])] = entry[(eq + 1)..].ToArray();
            }
            return result;
        }

        internal void Take(List<ResourceRecord> records, IPAddress sender)
        {
            bool addressGiven = false;
            lock (this)
            {
                var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == InstanceName);
                if (srv != null)
                    target = srv.Target;

                var txt = records.OfType<TXTRecord>().FirstOrDefault(r => r.Name == InstanceName);
                if (txt != null && (!hasTxt || monitoring))
                {
                    var data = new MemoryStream();
                    foreach (var s in txt.Strings)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(s);
                        data.WriteByte((byte)Math.Min(bytes.Length, 255));
                        data.Write(bytes, 0, Math.Min(bytes.Length, 255));
                    }
                    TXTRecordData = data.ToArray();
                    hasTxt = true;
                }

                foreach (var a in records.OfType<AddressRecord>().Where(r => target != null && r.Name == target))
                {
                    addressGiven = true;
                    AddAddress(a.Address);
                }
                if (srv != null && !addressGiven && Addresses.Count == 0)
                    AddAddress(sender);
            }
            TryFinishResolve();
        }

        private void AddAddress(IPAddress address)
        {
            if (Addresses.Contains(address))
                return;
            if (address.AddressFamily == AddressFamily.InterNetwork)
                Addresses.Insert(Addresses.Count(a => a.AddressFamily == AddressFamily.InterNetwork), address);
            else
                Addresses.Add(address);
        }

        private bool TryFinishResolve()
        {
            lock (this)
            {
                if (!resolving || target == null || Addresses.Count == 0)
                    return false;
                resolving = false;
            }
            // Raised on a worker thread, not inside the caller's ResolveWithTimeout call.
            Task.Run(() => DidResolveService?.Invoke(this));
            return true;
        }
    }
}
