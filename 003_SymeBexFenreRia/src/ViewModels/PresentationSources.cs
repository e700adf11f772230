/*
 * Pairs a presentation with its channels. Only Presentation is serialized, because Channels
 * carries JsonIgnore.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using SoldeNia.Core.Features.Client;
using SoldeNia.Standard.Models;

namespace SymeBex.FenreRia.ViewModels
{
    public record PresentationSources
    {
        public Presentation Presentation { get; set; }

        [JsonIgnore]
        public IEnumerable<Channel> Channels { get; set; }
    }
}
