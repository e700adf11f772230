// Stand-in for the Zeroconf package, namespace Zeroconf (not served by any registry): mDNS browsing and
// resolving handed on to Makaretu.Dns.Multicast. Nothing is sent until BrowseDomainsAsync or
// ResolveAsync is called.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;

namespace Zeroconf
{
    public interface IService
    {
        string Name { get; }

        int Port { get; }

        /// <summary>
        /// One dictionary merged from all TXT strings here, while the package's IService.Properties
        /// is a list holding one dictionary per TXT record.
        /// </summary>
        IReadOnlyDictionary<string, string> Properties { get; }
    }

    public interface IZeroconfHost
    {
        string DisplayName { get; }

        string IPAddress { get; }

        IReadOnlyDictionary<string, IService> Services { get; }
    }

    internal class Service : IService
    {
        public string Name { get; init; }

        public int Port { get; init; }

        public IReadOnlyDictionary<string, string> Properties { get; init; }

        /// <summary>The service line, then one "key = value" line per TXT entry.</summary>
        public override string ToString()
        {
            var text = new StringBuilder($"Service: {Name} Port: {Port}\n");
            foreach (var kv in Properties)
                text.Append($"{kv.Key} = {kv.Value}\n");
            return text.ToString();
        }
    }

    internal class ZeroconfHost : IZeroconfHost
    {
        public string DisplayName { get; init; }

        public string IPAddress { get; init; }

        public Dictionary<string, IService> ServiceMap { get; } = new();

        public IReadOnlyDictionary<string, IService> Services => ServiceMap;
    }

    public static class ZeroconfResolver
    {
        /// <summary>
        /// Fixed at two seconds for every call, while the package's BrowseDomainsAsync and
        /// ResolveAsync take the scan time and a cancellation token as optional arguments.
        /// </summary>
        private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(2);

        /// <summary>How the queries are sent and the answers gathered; tests hand in answers here instead of sending.</summary>
        internal static Func<IEnumerable<string>, Task<List<(IPAddress Address, List<ResourceRecord> Records)>>> Query = QueryAsync;

        /// <summary>Service types on the link ("_x._tcp.local"), each with the addresses that announced it.</summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync()
        {
            var answers = await Query(new[] { "_services._dns-sd._udp.local" });
            return answers
                .SelectMany(a => a.Records.OfType<PTRRecord>()
                    .Where(r => r.Name == new DomainName("_services._dns-sd._udp.local"))
                    .Select(r => (Type: r.DomainName.ToString(), Address: a.Address.ToString())))
                .Distinct()
                .ToLookup(x => x.Type, x => x.Address);
        }

        /// <summary>Hosts offering any of the service types, one per address, with their SRV port and TXT entries.</summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols)
        {
            var types = protocols.ToList();
            var answers = await Query(types);
            var records = answers.SelectMany(a => a.Records).ToList();
            var hosts = new Dictionary<string, ZeroconfHost>();

            foreach (var type in types)
            {
                foreach (var answer in answers)
                {
                    foreach (var ptr in answer.Records.OfType<PTRRecord>().Where(r => r.Name == new DomainName(type)))
                    {
                        var instance = ptr.DomainName;
                        var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                        var address = srv == null ? null : records.OfType<AddressRecord>()
                            .Where(r => r.Name == srv.Target)
                            .OrderBy(r => r.Address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                            .Select(r => r.Address)
                            .FirstOrDefault();
                        string ip = (address ?? answer.Address).ToString();

                        var properties = new Dictionary<string, string>();
                        foreach (var s in records.OfType<TXTRecord>().Where(r => r.Name == instance).SelectMany(r => r.Strings))
                        {
                            int eq = s.IndexOf('=');
                            if (eq > 0)
                                properties[s[..eq]] = s[(eq + 1)..];
                            else if (s.Length > 0)
                                properties[s] = "";
                        }

                        if (!hosts.TryGetValue(ip, out var host))
                            hosts[ip] = host = new ZeroconfHost { DisplayName = instance.Labels[0], IPAddress = ip };
                        host.ServiceMap[type] = new Service { Name = type, Port = srv?.Port ?? 0, Properties = properties };
                    }
                }
            }
            return hosts.Values.ToList();
        }

        /// <summary>Sends one PTR query per name and collects every answer that arrives within the scan time.</summary>
        private static async Task<List<(IPAddress Address, List<ResourceRecord> Records)>> QueryAsync(IEnumerable<string> names)
        {
            var answers = new ConcurrentQueue<(IPAddress, List<ResourceRecord>)>();
            using var mdns = new MulticastService();
            mdns.AnswerReceived += (s, e) =>
                answers.Enqueue((e.RemoteEndPoint.Address, e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList()));
            mdns.Start();
            try
            {
                foreach (var name in names)
                    mdns.SendQuery(name, DnsClass.IN, DnsType.PTR);
                await Task.Delay(ScanTime);
            }
            finally
            {
                mdns.Stop();
            }
            return answers.ToList();
        }
    }
}
