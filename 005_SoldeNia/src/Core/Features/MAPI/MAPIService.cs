using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SoldeNia.Standard.Models;

namespace SoldeNia.Core.Features.MAPI
{
    /// <summary>
    /// Client of the management API, an outside server whose address the program passes in.
    /// </summary>
    public class MAPIService
    {
        private readonly HttpClient client;

        public MAPIService(Uri address)
        {
            client = new HttpClient { BaseAddress = address };
        }

        /// <summary>
        /// The group's presentations; an answer that is not a success throws.
        /// </summary>
        public async Task<IEnumerable<Presentation>> GetPresentationsAsync(string groupId) =>
            await client.GetFromJsonAsync<List<Presentation>>($"presentations?groupId={Uri.EscapeDataString(groupId ?? string.Empty)}")
            ?? new List<Presentation>();
    }
}
