/*
 * Web API controller: POST /start reads the request data as string pairs and, when an Address key
 * is present, starts the injected link on that address with low-delay networking.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using SymeBex.FenreRia.Models;

namespace DravaFen.Features.AudioInput;

public class RemoteAudioController(MPLink mFileClass) : WebApiController
{
    [Route(EmbedIO.HttpVerbs.Post, "/start")]
    public async Task CreateDirectoryAsync()
    {
        var data = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();

        if (data.TryGetValue("Address", out string? address))
            mFileClass.StartAsync(address, "network.low_delay=true");
    }
}
