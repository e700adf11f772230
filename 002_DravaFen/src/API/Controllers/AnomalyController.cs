using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

using DravaFen.Features.Recording;

namespace DravaFen.API.Controllers;

/// <summary>
/// /api/anomalies on port 8088: records an anomaly to the file given at the start and answers the
/// stop with the path written.
/// </summary>
public class AnomalyController : WebApiController
{
    private readonly SoldeNiaRecorder recorder;

    public AnomalyController(SoldeNiaRecorder recorder)
    {
        this.recorder = recorder;
    }

    [Route(HttpVerbs.Post, "/start")]
    public Task StartAsync(string filename) => recorder.StartAsync(filename);

    [Route(HttpVerbs.Post, "/stop")]
    public Task<string> StopAsync() => recorder.StopRecordingAsync();
}
