/*
 * View model for the camera's network settings. ApplyStateAsync fills the bound fields from a
 * saved RayfinState. The commands switch the camera to DHCP or to a static address over REST; on
 * success they show a dialog and raise IPChanged, since the camera's address changes. The recovery
 * commands instead multicast a "serial DHCP" UDP message from each local address and show
 * IsRecovering for 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dialogs;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Rayfin
{
  public class RayfinNetworkVM : ObservableObject
  {
    private readonly IDialogService dialog;
    private readonly RestHelper restHelper;
    private string dns1;
    private string dns2;
    private RelayCommand<RayfinCameraControlVM> enableDHCPCameraCmd;
    private RelayCommand enableDHCPCmd;
    private RelayCommand<string> enableDHCPSerialCmd;
    private RelayCommand enableStaticIPCmd;
    private string gateway;

    private string ipAddress;
    private bool isRecovering;
    private bool isStatic;
    private string staticIpAddress;
    private string subnetMask;

    public RayfinNetworkVM(RestHelper restHelper, IDialogService dialog)
    {
      this.restHelper = restHelper;
      this.dialog = dialog;
    }

    public event EventHandler IPChanged;

    public string DNS1
    {
      get => dns1;
      set => Set(ref dns1, value);
    }

    public string DNS2
    {
      get => dns2;
      set => Set(ref dns2, value);
    }

    public RelayCommand EnableDHCPCmd =>
      enableDHCPCmd ?? (enableDHCPCmd = new RelayCommand(EnableDHCP));

    public RelayCommand EnableStaticIPCmd => enableStaticIPCmd ?? (enableStaticIPCmd = new RelayCommand(() => EnableStaticIP()));

    public string Gateway
    {
      get => gateway;
      set => Set(ref gateway, value);
    }

    public string IPAddress
    {
      get => ipAddress;
      set => Set(ref ipAddress, value);
    }

    public bool IsRecovering
    {
      get => isRecovering;
      set => Set(ref isRecovering, value);
    }

    public bool IsStaticIP
    {
      get => isStatic;
      set => Set(ref isStatic, value);
    }

    /// <summary>
    /// Uses the camera name, which must contain '#' followed by five digits for recovery to send
    /// anything.
    /// </summary>
    public RelayCommand<RayfinCameraControlVM> RecoverToDHCPCameraCmd =>
      enableDHCPCameraCmd ?? (enableDHCPCameraCmd = new RelayCommand<RayfinCameraControlVM>(camera => RecoverToDHCP(camera.Camera.CameraName)));

    /// <summary>
    /// Adds a '#' prefix so that a bare serial matches the same pattern as a camera name.
    /// </summary>
    public RelayCommand<string> RecoverToDHCPSerialCmd =>
      enableDHCPSerialCmd ?? (enableDHCPSerialCmd = new RelayCommand<string>(serial => RecoverToDHCP($"#{serial}")));

    public string StaticIPAddress
    {
      get => staticIpAddress;
      set => Set(ref staticIpAddress, value);
    }

    public string SubnetMask
    {
      get => subnetMask;
      set => Set(ref subnetMask, value);
    }

    /// <summary>
    /// The TryGetValue results are ignored, so every field is overwritten, with whatever the out
    /// value holds when a key is missing. Nothing is awaited, so the method completes
    /// synchronously.
    /// </summary>
    public async Task ApplyStateAsync(RayfinState state)
    {
      state.TryGetValue<string>($"network.DNS1", out var dns1);
      state.TryGetValue<string>($"network.DNS2", out var dns2);
      state.TryGetValue<string>($"network.Gateway", out var gateway);
      state.TryGetValue<string>($"network.IPAddress", out var ipAddress);
      state.TryGetValue<bool>($"network.IsStaticIP", out var isStaticIP);
      state.TryGetValue<string>($"network.StaticIPAddress", out var staticIpAddress);
      state.TryGetValue<string>($"network.SubnetMask", out var subnetMask);

      DNS1 = dns1;
      DNS2 = dns2;
      Gateway = gateway;
      IPAddress = ipAddress;
      IsStaticIP = isStaticIP;
      StaticIPAddress = staticIpAddress;
      SubnetMask = subnetMask;
    }

    private void EnableDHCP()
    {
      // The request is not awaited, so the state change, dialog and IPChanged follow at once,
      // whatever the camera answers.
      restHelper.RestGetAsync("/network/enabledhcp", 10000);

      IsStaticIP = false;

      dialog.Show("DHCP Enabled. You will need to reconnect to your camera using it's new IP address.", "Camera Control", System.Windows.MessageBoxButton.OK);

      IPChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task EnableStaticIP()
    {
      if (!System.Net.IPAddress.TryParse(StaticIPAddress, out _))
        return;

      if (!System.Net.IPAddress.TryParse(Gateway, out _))
      {
        Gateway = "0.0.0.0";
      }

      if (!System.Net.IPAddress.TryParse(SubnetMask, out _))
        return;

      if (!System.Net.IPAddress.TryParse(DNS1, out _))
        return;

      if (!string.IsNullOrEmpty(DNS2) && !System.Net.IPAddress.TryParse(DNS2, out _))
        return;

      var data = new Dictionary<string, string>
      {
        { "IPAddress", StaticIPAddress ?? "" },
        { "Gateway", Gateway },
        { "DNS1", DNS1 },
        { "DNS2", DNS2 },
        { "SubnetMask", SubnetMask }
      };

      var dataString = JsonSerializer.Serialize(data);
      StringContent dataStringContent = new StringContent(dataString);

      // Try to set static IP and wait for the camera to respond
      HttpResponseMessage result = await restHelper.RestPostAsync("/network/enablestaticip", dataStringContent, 10000);

      // On failure the body is an HTML error page. The text between "Message:</strong>" and "<hr>"
      // is shown, or an empty message if the pattern is absent.
      if (!result.IsSuccessStatusCode)
      {
        var resultAsString = await result.Content.ReadAsStringAsync();
        var match = Regex.Match(resultAsString, @"Message:<\/strong>(.+)<hr>");

        string cleanedResult = match.Groups[1].Value;

        dialog.Show($"{cleanedResult}", "Camera Control", System.Windows.MessageBoxButton.OK);
        return;
      }

      // IsStaticIP and IPChanged change only after the camera has accepted the settings.
      IsStaticIP = true;

      dialog.Show("Static IP Enabled. You will need to reconnect to your camera using it's new IP address.", "Camera Control", System.Windows.MessageBoxButton.OK);
      IPChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task RecoverToDHCP(string value)
    {
      // Example: "Camera #12345" yields 12345, which is sent as "12345 DHCP"; values without '#'
      // and five digits send nothing.
      Regex serialNumberRegex = new Regex(@"#(\d{5})");
      var match = serialNumberRegex.Match(value);

      if (!match.Success)
      {
        return;
      }

      IPAddress multicastIp = System.Net.IPAddress.Parse("239.0.0.1");

      int port = 57845;

      IsRecovering = true; // Show UI feedback

      // Sends once for each address from Ethernet.GetIPAddresses, each time from an OS-chosen port
      // bound to that address, so the message goes out from every local address.
      foreach (var ip in Ethernet.GetIPAddresses())
      {
        using (var udpClient = new UdpClient(new IPEndPoint(ip, 0)))
        {
          // Create the message string in the correct format
          string message = match.Groups[1].Value + " DHCP";

          // Convert the message string to bytes using UTF-8 encoding
          byte[] messageBytes = Encoding.UTF8.GetBytes(message);

          // Send the message to the multicast address and UDP port
          await udpClient.SendAsync(messageBytes, messageBytes.Length, new IPEndPoint(multicastIp, port));
        }
      }

      // No reply is awaited; IsRecovering stays true for a fixed 30 seconds.
      await Task.Delay(30000);

      IsRecovering = false;
    }
  }
}
