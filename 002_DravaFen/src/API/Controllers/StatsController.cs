using EmbedIO.WebApi;

namespace DravaFen.API.Controllers
{
    /// <summary>
    /// Served at /api/stats on the inspection web servers; no route is called on it yet.
    /// </summary>
    public class StatsController : WebApiController
    {
    }
}
