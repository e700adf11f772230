/*
 * Matches presentations from the management API with the live channels reported by peers in a
 * group. Peer connection ids come from identity records that carry a "ConnectionId" entry.
 * `PeerService` then gathers those peers' channels, which are matched by presentation id or stream
 * key. The parameterless overload and the channel lookups all read the settable `GroupId`.
 */
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Identity;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Standard.Models;
using DravaFen.Features.Channels;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Clients
{
    public class PresentationSourcesService
    {
        private readonly IdentityService identityService;
        private readonly MAPIService managementService;
        private readonly PeerService peerService;

        public PresentationSourcesService(MAPIService managementService, PeerService peerService, IdentityService identityService)
        {
            this.managementService = managementService ?? throw new ArgumentNullException(nameof(managementService));
            this.peerService = peerService ?? throw new ArgumentNullException(nameof(peerService));
            this.identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
        }

        /// <summary>
        /// Must be non-empty for the parameterless `GetPresentationSourcesAsync`, which throws
        /// otherwise. The channel lookups pass it on without a check.
        /// </summary>
        public string? GroupId { get; set; }

        /// <summary>
        /// Returns the first peer channel whose output stream key matches, or null if none does.
        /// </summary>
        public async Task<Channel?> GetChannelAsync(string streamKey)
        {
            var identities = (await identityService.GetIdentitiesByGroupId(GroupId))
                .Where(i => i.ContainsKey("ConnectionId"))
                .Select(i => i["ConnectionId"]);
            
            var channels = await peerService.GetChannelsAsync(identities);
            return channels.FirstOrDefault(c => c.Output.StreamKey == streamKey);
        }

        /// <summary>
        /// Keeps only the channels whose `PresentationId` equals this presentation's id.
        /// </summary>
        public async Task<IEnumerable<Channel>> GetChannelsAsync(PresentationSources pres)
        {
            var identities = (await identityService.GetIdentitiesByGroupId(GroupId))
                .Where(i => i.ContainsKey("ConnectionId"))
                .Select(i => i["ConnectionId"]);

            var channels = await peerService.GetChannelsAsync(identities);

            return channels.Where(c => c.PresentationId == pres.Presentation.Id);
        }

        public Task<IEnumerable<PresentationSources>> GetPresentationSourcesAsync() => GetPresentationSourcesAsync(GroupId);

        public async Task<IEnumerable<PresentationSources>> GetPresentationSourcesAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId)) 
                throw new ArgumentException("GroupId cannot be null or empty.");

            var allPresentations = await managementService.GetPresentationsAsync(groupId);

            // Filter presentations
            var presentations = allPresentations?
                .Where(p => !p.IsArchived)
                .Where(p => p.IsVideoEnabled);

            // With no active, video-enabled presentations, peers are not queried at all.
            if (presentations == null || !presentations.Any()) 
                return Enumerable.Empty<PresentationSources>();

            var identities = (await identityService.GetIdentitiesByGroupId(groupId))
                .Where(i => i.ContainsKey("ConnectionId"))
                .Select(i => i["ConnectionId"]);

            var allChannels = await peerService.GetChannelsAsync(identities);

            if (allChannels == null) 
                return Enumerable.Empty<PresentationSources>();

            // `sources` is a deferred query, and each presentation's channels are filtered from
            // the same channel list.
            var sources = presentations.Select(p => new PresentationSources
            {
                Presentation = p,
                Channels = allChannels.Where(s => s.PresentationId == p.Id)
            });

            // A presentation counts as started if any of its channels reports `IsStreaming` true.
            // Channels with false or null, and presentations with no channels, leave it false.
            foreach (var source in sources)
                source.Presentation.IsStarted = source.Channels.Any(c => c.Output.IsStreaming == true);

            return sources;
        }
    }
}
