/*
 * Maps local HTTP routes onto the profile store, the profile and channel services, and the client
 * state service. EmbedIO deserializes POST and PUT bodies into a Profile, a string-to-int
 * dictionary or a tuple. Create, delete and update go straight to the CRUD store. Start and stop
 * calls are awaited on the services, so the response is sent only after they finish.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

using SoldeNia.Core.Features.Client;
using SoldeNia.WPF.Infrastructure.Settings;
using DravaFen.Features.ClientIO;
using DravaFen.Features.Clients;
using DravaFen.Features.Profiles;

namespace DravaFen.Features.LocalAPI;

internal class RestProfileController : WebApiController
{
    private readonly ChannelService channelService;
    private readonly ClientIOService clientService;
    private readonly AutoIncrementCRUD<Profile> profileCRUD;
    private readonly ProfileService profileService;

    public RestProfileController(ProfileService profileService, AutoIncrementCRUD<Profile> profileCRUD, ClientIOService clientService, ChannelService channelService)
    {
        this.profileService = profileService;
        this.profileCRUD = profileCRUD;
        this.clientService = clientService;
        this.channelService = channelService;
    }

    [Route(HttpVerbs.Post, "/create")]
    public async Task CreateProfileAsync()
    {
        // The whole body becomes the Profile passed to Create, so whatever Id it carries is handed
        // to the auto-increment store unchanged.
        Profile data = await HttpContext.GetRequestDataAsync<Profile>();

        profileCRUD.Create(data);
    }

    [Route(HttpVerbs.Post, "/delete")]
    public async Task DeleteProfileAsync()
    {
        // The body must be a JSON object with an integer Id key, for example {"Id": 4}. A null
        // body or a missing key becomes a 400.
        Dictionary<string, int> profileId = await HttpContext.GetRequestDataAsync<Dictionary<string, int>>();

        if (profileId == null || !profileId.ContainsKey("Id"))
        {
            throw HttpException.BadRequest("Profile id is invalid.");
        }

        profileCRUD.Delete(profileId["Id"]);
    }

    [Route(HttpVerbs.Post, "/start")]
    public async Task ExecuteProfileAsync()
    {
        Profile data = await HttpContext.GetRequestDataAsync<Profile>();

        await profileService.ExecuteProfileAsync(data);
    }

    [Route(HttpVerbs.Get, "/start/{id}")]
    public async Task ExecuteProfileWithIdAsync(int id)
    {
        // Finds the profile by scanning every stored profile. An unknown id answers 400 rather
        // than 404.
        Profile profile = profileCRUD.ReadAll().FirstOrDefault(p => p.Id == id);

        if (profile == null)
        {
            throw HttpException.BadRequest("Profile id is invalid.");
        }

        await profileService.ExecuteProfileAsync(profile);
    }

    [Route(HttpVerbs.Get, "/getclientstate")]
    public async Task<SoldeNia.Core.Features.Client.ClientIO> GetClientState()
    {
        return await clientService.GetClientIOAsync();
    }

    [Route(HttpVerbs.Get, "/getlast")]
    public Tuple<int, DateTime> LastExecutedProfile()
    {
        // Returns the service's int and DateTime tuple as it stands, with no lookup here.
        return profileService.LastExecutedProfile;
    }

    [Route(HttpVerbs.Get, "/getall")]
    public IEnumerable<Profile> ReadProfiles()
    {
        return profileCRUD.ReadAll();
    }

    [Route(HttpVerbs.Get, "/getallsimple")]
    public Dictionary<int, string> ReadProfilesSimple()
    {
        // ToDictionary throws if two stored profiles share an Id, so the route relies on ids being
        // unique.
        return profileCRUD.ReadAll().ToDictionary(p => p.Id, p => p.Name);
    }

    [Route(HttpVerbs.Post, "/startchannel")]
    public async Task StartChannelAsync()
    {
        // Item1 is passed as the first argument of ExecuteChannelAsync, Item2 as the channel, with
        // the flag fixed to true.
        Tuple<int, Channel> data = await HttpContext.GetRequestDataAsync<Tuple<int, Channel>>();

        await channelService.ExecuteChannelAsync(data.Item1, data.Item2, true);
    }

    [Route(HttpVerbs.Get, "/stop")]
    public async Task StopAsync()
    {
        await profileService.StopAsync();
    }

    [Route(HttpVerbs.Post, "/stopchannel")]
    public async Task StopChannelAsync()
    {
        // Same body shape as delete but keyed Index, for example {"Index": 2}, and that value goes
        // to the channel service.
        Dictionary<string, int> channelIndex = await HttpContext.GetRequestDataAsync<Dictionary<string, int>>();

        if (channelIndex == null || !channelIndex.ContainsKey("Index"))
        {
            throw HttpException.BadRequest("Profile id is invalid.");
        }

        await channelService.StopAsync(channelIndex["Index"]);
    }

    [Route(HttpVerbs.Put, "/update")]
    public async Task UpdateProfileAsync()
    {
        Profile data = await HttpContext.GetRequestDataAsync<Profile>();

        profileCRUD.Update(data);
    }
}
