using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Graph;

namespace SoldeNia.Core.Features.MAPI
{
    /// <summary>
    /// Asks Microsoft Graph about the signed-in user, with a token from MSAL for the configured
    /// scopes on every request. The requests are plain HTTP: only the model types of the Graph
    /// package are used, since its request builders need a Graph core library that is not served.
    /// </summary>
    public class MSGraphHelper
    {
        private readonly HttpClient client = new();
        private readonly string baseUrl;
        private readonly MSALClientHelper msalClientHelper;

        public MSGraphHelper(MSGraphApiConfig config, MSALClientHelper msalClientHelper)
        {
            baseUrl = config.MSGraphBaseUrl.TrimEnd('/');
            Scopes = config.Scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            this.msalClientHelper = msalClientHelper;
        }

        public string[] Scopes { get; }

        /// <summary>
        /// The groups the user is a direct member of, as (id, display name).
        /// </summary>
        public async Task<IEnumerable<Tuple<string, string>>> GetGroupsAsync()
        {
            var memberOf = await GetAsync("me/memberOf");

            return memberOf.GetProperty("value").EnumerateArray()
                .Where(o => o.TryGetProperty("@odata.type", out var type) && type.GetString() == "#microsoft.graph.group")
                .Select(g => new Tuple<string, string>(g.GetProperty("id").GetString(), g.GetProperty("displayName").GetString()))
                .ToList();
        }

        public async Task<User> GetMeAsync()
        {
            var me = await GetAsync("me");

            return new User
            {
                Id = me.GetProperty("id").GetString(),
                DisplayName = me.GetProperty("displayName").GetString()
            };
        }

        private async Task<JsonElement> GetAsync(string path)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/{path}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await msalClientHelper.SignInUserAndAcquireAccessToken(Scopes));

            using var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
    }
}
