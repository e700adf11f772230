using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SoldeNia.Core.Services
{
    /// <summary>
    /// Sends an email through the mail relay at the given address: the message is posted as JSON,
    /// with the relay's key in the "x-api-key" header.
    /// </summary>
    public class EmailService
    {
        private readonly Uri relay;
        private readonly string key;

        public EmailService(Uri relay, string key)
        {
            this.relay = relay;
            this.key = key;
        }

        /// <summary>
        /// Throws when the relay does not accept the message.
        /// </summary>
        public async Task SendEmailAsync(string fromAddress, string fromName, string toAddress, string toName, string subject, string body, string attachment)
        {
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, relay)
            {
                Content = JsonContent.Create(new { fromAddress, fromName, toAddress, toName, subject, body, attachment }),
            };
            request.Headers.Add("x-api-key", key);
            using var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }
    }
}
