using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

using DravaFen.API.Interfaces;

namespace DravaFen.API.Controllers;

/// <summary>
/// /api/framegrabs on port 8088: takes a still on the framegrab channel and answers whether it
/// was saved.
/// </summary>
public class PictureController : WebApiController
{
    private readonly IInspectionFramegrabService framegrabService;

    public PictureController(IInspectionFramegrabService framegrabService)
    {
        this.framegrabService = framegrabService;
    }

    [Route(HttpVerbs.Post, "/")]
    public Task<bool> TakeFramegrabAsync() => framegrabService.TakeFramegrabAsync();
}
