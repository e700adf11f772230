using System.Net.Http;
using System.Net.Http.Json;

namespace DravaFen.Services
{
    /// <summary>
    /// Client of the streaming cloud functions, an outside server whose address and access code the
    /// program passes in.
    /// </summary>
    public class StreamFunctionsService
    {
        private readonly string authCode;
        private readonly HttpClient client;

        public StreamFunctionsService(Uri address, string authCode)
        {
            client = new HttpClient { BaseAddress = address };
            this.authCode = authCode;
        }

        /// <summary>
        /// Calls the function with the arguments as path segments and reads its JSON answer.
        /// Example: ("Presentation/isvalidaccesscode", "7", "ab c") asks for
        /// "Presentation/isvalidaccesscode/7/ab%20c?code=...". An answer that is not a success throws.
        /// </summary>
        public async Task<T> ExecuteFunction<T>(string function, params string[] args)
        {
            var path = string.Join("/", new[] { function }.Concat(args.Select(a => Uri.EscapeDataString(a ?? string.Empty))));
            return await client.GetFromJsonAsync<T>($"{path}?code={Uri.EscapeDataString(authCode ?? string.Empty)}");
        }
    }
}
