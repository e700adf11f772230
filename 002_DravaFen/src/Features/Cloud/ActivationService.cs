using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SoldeNia.Standard.Models;

namespace DravaFen.Features.Cloud
{
    /// <summary>
    /// Activation of this device's channels with the activation server, the outside server whose
    /// address the stream log-in validates with. Only the server's OK activates; no answer, or any
    /// other answer, is a refusal.
    /// </summary>
    public class ActivationService
    {
        private readonly HttpClient client;
        private readonly int numberOfChannels;

        /// <summary>
        /// The channel count is what an activation asks for.
        /// </summary>
        public ActivationService(int numberOfChannels, Uri address)
        {
            this.numberOfChannels = numberOfChannels;
            client = new HttpClient { BaseAddress = address, Timeout = TimeSpan.FromSeconds(30) };
        }

        public event EventHandler<ActivationResult> Activated;

        public async Task<ActivationResult> ActivateAsync(string username, string password)
        {
            ActivationResult result;
            try
            {
                using var response = await client.PostAsJsonAsync("activate", new ValidationCredentials { Username = username, Password = password, NumberOfInputs = numberOfChannels });
                result = new ActivationResult(response.StatusCode == HttpStatusCode.OK,
                    response.StatusCode == HttpStatusCode.OK ? await response.Content.ReadFromJsonAsync<List<StreamClientInfo>>() : null);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is System.Text.Json.JsonException)
            {
                result = new ActivationResult(false, null);
            }

            Activated?.Invoke(this, result);
            return result;
        }
    }
}
