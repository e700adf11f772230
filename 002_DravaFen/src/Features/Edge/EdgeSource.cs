/*
 * Pairs a peer identity with its channels; only Identity is serialized.
 */
using System.Collections.Generic;

using System.Text.Json.Serialization;

namespace DravaFen.Features.Edge
{
    public class EdgeSource
    {
        [JsonIgnore] public IEnumerable<EdgeChannel> Channels { get; set; }

        public EdgeIdentity Identity { get; set; }
    }
}
