using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;

namespace DravaFen.Features.Cloud
{
    /// <summary>
    /// Holds the MAC address that the device signs in to the stream service with. It is saved in
    /// the settings, so the device keeps signing in as itself when its network adapters change.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class StreamCheck : ISetting, IId
    {
        public StreamCheck()
        {
            // The first adapter that is up and not the loopback one; empty when there is none.
            GetMACAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => a.Length > 0) ?? string.Empty;
        }

        public string GetMACAddress { get; set; }

        [PrimaryKey]
        public int Id { get; set; }

        public Task ApplySettingsAsync(object clone)
        {
            if (clone is StreamCheck saved && !string.IsNullOrEmpty(saved.GetMACAddress))
                GetMACAddress = saved.GetMACAddress;

            return Task.CompletedTask;
        }
    }
}
