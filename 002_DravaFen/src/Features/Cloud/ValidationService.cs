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
    /// Validates this device's streaming licence with the activation server, an outside server
    /// whose address the program passes in. Only the server's OK lets streaming sign in; no
    /// answer, or any other answer, is a refusal.
    /// </summary>
    public class ValidationService
    {
        private readonly HttpClient client;

        public ValidationService(Uri address)
        {
            client = new HttpClient { BaseAddress = address, Timeout = TimeSpan.FromSeconds(30) };
        }

        public event EventHandler<ValidationResult> Validated;

        /// <summary>
        /// Set when validation, or an activation, succeeded.
        /// </summary>
        public bool IsValid { get; set; }

        public async Task<ValidationResult> ValidateAsync(ValidationCredentials credentials, string version)
        {
            ValidationResult result;
            try
            {
                using var response = await client.PostAsJsonAsync($"validate?version={Uri.EscapeDataString(version)}", credentials);
                result = response.StatusCode == HttpStatusCode.OK
                    ? new ValidationResult(HttpStatusCode.OK, await response.Content.ReadFromJsonAsync<List<StreamClientInfo>>())
                    : new ValidationResult(response.StatusCode, null);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is System.Text.Json.JsonException)
            {
                result = new ValidationResult(HttpStatusCode.ServiceUnavailable, null);
            }

            IsValid = result.IsSuccess;
            Validated?.Invoke(this, result);
            return result;
        }
    }
}
