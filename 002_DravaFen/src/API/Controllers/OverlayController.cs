using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

using DravaFen.API.Interfaces;

namespace DravaFen.API.Controllers;

/// <summary>
/// /api/overlays on port 8088: writes a line of the integrity elements (text in the query) or
/// clears them all.
/// </summary>
public class OverlayController : WebApiController
{
    private readonly IIntegrityElementsOverlayer overlayer;

    public OverlayController(IIntegrityElementsOverlayer overlayer)
    {
        this.overlayer = overlayer;
    }

    [Route(HttpVerbs.Put, "/{line}")]
    public void OverlayText(int line, string text)
    {
        if (line < 0 || line > 35)
        {
            throw HttpException.BadRequest("Line is out of range.");
        }

        overlayer.OverlayText(line, text);
    }

    [Route(HttpVerbs.Post, "/clear")]
    public void ClearOverlays() => overlayer.ClearOverlays();
}
