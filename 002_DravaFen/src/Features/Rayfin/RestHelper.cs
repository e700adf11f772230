/*
 * Sends GET and POST requests to a device's REST API on port 8080 under the api path. Each call
 * uses a fresh HttpClient with a 10-second default timeout. The static overloads take an explicit
 * IPAddress, trim slashes from the route, and turn timeouts and other exceptions into a default or
 * null result instead of throwing. The instance overloads read the address string from
 * RayfinIPService, parse it and forward to the static overloads. They differ in how they treat a
 * missing or unparsable address: some log a warning and return, others throw.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Interop;

namespace DravaFen.Features.Rayfin
{
    public class RestHelper
    {
        private readonly RayfinIPService rayfinIPService;

        public RestHelper(RayfinIPService rayfinIPService)
        {
            this.rayfinIPService = rayfinIPService;
        }

        /// <summary>
        /// True as soon as the IP service holds any address string, even one that does not parse.
        /// </summary>
        public bool IsConnected => rayfinIPService?.IPAddress != null;


        private const int DefaultTimeout = 10000; // 10s

        public static async Task<T> RestGetAsync<T>(IPAddress ip, string route, int timeout = DefaultTimeout)
        {
            if (ip == null)
                throw new ArgumentNullException(nameof(ip));
            if (string.IsNullOrEmpty(route))
                throw new ArgumentNullException(nameof(route));

            // Trimming slashes lets callers pass "/status/" or "status" and still get exactly one
            // slash after api.
            var cleanedRoute = route.Trim('/');
            // The client is disposed when the method returns, after the awaited request has
            // finished.
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) };
            var url = $"http://{ip}:8080/api/{cleanedRoute}";

            try
            {
                // returns default(T) (i.e. null for reference types) if body is empty or invalid
                return await client.GetFromJsonAsync<T>(url);
            }
            catch (JsonException)
            {
                // server returned nothing or invalid JSON
                return default;
            }
            catch (TaskCanceledException)
            {
                // timed out
                return default;
            }
            catch (Exception)
            {
                // any other unexpected exception
                return default;
            }
        }

        /// <summary>
        /// Sends a GET and discards the response. Unlike the generic overload it does not check ip
        /// or route, so a null route throws at Trim, outside the try.
        /// </summary>
        public static async Task RestGetAsync(IPAddress ip, string route, int timeout = DefaultTimeout)
        {
            var cleanedRoute = route.Trim('/');

            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) };

            var url = $"http://{ip}:8080/api/{cleanedRoute}";

            try
            {
                await client.GetAsync(url);
            }
            catch (TaskCanceledException)
            {
                // timed out
                return;
            }
            catch (Exception)
            {
                // unexpected error
                return;
            }
        }

        /// <summary>
        /// Returns the response whatever its status code, or null when ip is null, the request
        /// times out or it fails. The returned message passes to the caller.
        /// </summary>
        public static async Task<HttpResponseMessage> RestGetResponseAsync(IPAddress ip, string route, int timeout = DefaultTimeout)
        {
            if (ip == null)
                return null;

            var cleanedRoute = route.Trim('/');

            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) };

            var url = $"http://{ip}:8080/api/{cleanedRoute}";

            try
            {
                return await client.GetAsync(url);
            }
            catch (TaskCanceledException)
            {
                // timed out
                return null;
            }
            catch (Exception)
            {
                // unexpected error
                return null;
            }
        }

        /// <summary>
        /// Posts the content and returns the response, or null on timeout or failure.
        /// </summary>
        public static async Task<HttpResponseMessage> RestPostAsync(IPAddress ip, string route, HttpContent content, int timeout = DefaultTimeout)
        {
            var cleanedRoute = route.Trim('/');

            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) };

            var url = $"http://{ip}:8080/api/{cleanedRoute}";

            try
            {
                return await client.PostAsync(url, content);
            }
            catch (TaskCanceledException)
            {
                // timed out
                return null;
            }
            catch (Exception)
            {
                // unexpected error
                return null;
            }
        }

        /// <summary>
        /// A missing address only logs a warning and returns default, but an address that does not
        /// parse throws InvalidOperationException.
        /// </summary>
        public async Task<T> RestGetAsync<T>(string route, int timeout = DefaultTimeout)
        {

            if (IsConnected == false)
            {

                SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry(nameof(RestHelper), nameof(RestGetAsync), "Cannot make a rest call before the IP service is initialized and a rayfin is connected.", System.Diagnostics.EventLogEntryType.Warning);
                return default;
            }


            if (rayfinIPService.IPAddress == null)
                throw new InvalidOperationException("Cannot make REST calls without a valid IP address to connect to.");


            if (!IPAddress.TryParse(rayfinIPService.IPAddress, out var ip))
                throw new InvalidOperationException("Invalid IP address: " + rayfinIPService.IPAddress);

            return await RestGetAsync<T>(ip, route, timeout);
        }

        /// <summary>
        /// Logs and returns both for a missing address and for an unparsable one, so address
        /// problems never throw here.
        /// </summary>
        public async Task RestGetAsync(string route, int timeout = DefaultTimeout)
        {
            if (IsConnected == false)
            {
                SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry(nameof(RestHelper), nameof(RestGetAsync), "Cannot make a rest call before the IP service is initialized and a rayfin is connected.", System.Diagnostics.EventLogEntryType.Warning);
                return;
            }


            if (!IPAddress.TryParse(rayfinIPService?.IPAddress, out var ip))
            {
                SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry(nameof(RestHelper), nameof(RestGetAsync), "Cannot make a rest call to an invalid IP address.", System.Diagnostics.EventLogEntryType.Warning);
                return;
            }
            await RestGetAsync(ip, route, timeout);
        }

        /// <summary>
        /// Throws InvalidOperationException for a missing or unparsable address rather than
        /// returning null.
        /// </summary>
        public async Task<HttpResponseMessage> RestGetResponseAsync(string route, int timeout = DefaultTimeout)
        {
            if (IsConnected == false)
                throw new InvalidOperationException("Cannot make a rest call before the IP service is initialized and a rayfin is connected.");

            if (!IPAddress.TryParse(rayfinIPService?.IPAddress, out var ip))
                throw new InvalidOperationException("Cannot make a rest call to an invalid IP address: " + rayfinIPService?.IPAddress);

            return await RestGetResponseAsync(ip, route, timeout);
        }

        public async Task<HttpResponseMessage> RestPostAsync(string route, HttpContent content, int timeout = DefaultTimeout)
        {
            // IPAddress.Parse throws on a null or malformed address before the static overload's
            // catch blocks can apply.
            return await RestPostAsync(IPAddress.Parse(rayfinIPService.IPAddress), route, content, timeout);
        }

    }
}
