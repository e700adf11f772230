/*
 * Sends the camera the latest GPS position with EXIF altitude and subject distance, as one ASCII
 * UDP line on port 8889 once a second. Latitude and longitude come from DataDefined events, and
 * altitude and distance are read from ExifService tags on each tick. The timer runs from an
 * IsStartedChanged of true until the next event with any other value.
 */
using ExifLibrary;
using SoldeNia.WPF.Shared.DefinedData;
using DravaFen.Services;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using Timer = System.Timers.Timer;

namespace DravaFen.Features.Rayfin
{
    public class ExifForwardingService
    {
        /// <summary>
        /// Fires every 1000 ms while the camera input is started.
        /// </summary>
        private readonly Timer forwardingTimer = new Timer(1000);
        private readonly ExifService exifService;
        private readonly RayfinService rayfinService;
        private string lat = string.Empty;
        private string latRef = string.Empty;
        private string lon = string.Empty;
        private string lonRef = string.Empty;

        public ExifForwardingService(RayfinService rayfinService, ExifService exifService, IDataDefinitionParsingService exifParsingService)
        {
            this.rayfinService = rayfinService;
            this.exifService = exifService;

            forwardingTimer.Elapsed += ForwardingTimer_Elapsed;
            rayfinService.RayfinInput.IsStartedChanged += RayfinInput_IsStartedChanged;
            exifParsingService.DataDefined += ExifParsingService_DataDefined;
        }

        private void ExifParsingService_DataDefined(object sender, Dictionary<string, string> e)
        {
            // An update must carry all four keys; a partial one is ignored and the previous
            // values, empty until the first full update, are kept.
            if (!e.ContainsKey("Latitude") || !e.ContainsKey("Longitude") || !e.ContainsKey("LatitudeRef") || !e.ContainsKey("LongitudeRef"))
                return;
            lat = e["Latitude"];
            lon = e["Longitude"];
            latRef = e["LatitudeRef"];
            lonRef = e["LongitudeRef"];
        }

        private async void ForwardingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // No valid address means no camera to send to.
            if (!IPAddress.TryParse(rayfinService.RayfinInput?.IPAddress, out var address))
                return;
            // Both tags are read fresh on every tick, so the message carries the values current at
            // send time.
            var altitude = exifService.Tags[ExifTag.GPSAltitude];
            var distance = exifService.Tags[ExifTag.SubjectDistance];

            // The line reads "$-EXIF,<local time>,lat,latRef,lon,lonRef,altitude,distance", with
            // the time in DateTime's default format for the current culture.
            var message = $"$-EXIF,{System.DateTime.Now},{lat},{latRef},{lon},{lonRef},{altitude},{distance}";
            // A new client is created for each tick and disposed after the send.
            using var udp = new UdpClient();
            await udp.SendAsync(Encoding.ASCII.GetBytes(message), message.Length, new IPEndPoint(address, 8889));
        }

        private void RayfinInput_IsStartedChanged(object sender, bool? e)
        {
            // Any value other than true, null included, stops forwarding.
            if (e == true)
                forwardingTimer.Start();
            else
                forwardingTimer.Stop();
        }
    }
}
