using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

using DravaFen.Features.Recording;

namespace DravaFen.API.Controllers;

/// <summary>
/// /api/recording on port 8088: starts and stops the first channel's recorder, names the file the
/// integrity elements ask for and tells the recorder's state.
/// </summary>
public class RecordingController : WebApiController
{
    private readonly SoldeNiaRecorder recorder;

    public RecordingController(SoldeNiaRecorder recorder)
    {
        this.recorder = recorder;
    }

    [Route(HttpVerbs.Post, "/start")]
    public Task StartAsync() => recorder.StartAsync();

    [Route(HttpVerbs.Post, "/stop")]
    public Task StopAsync() => recorder.StopAsync();

    /// <summary>
    /// The full path of the next file, e.g. "D:\IE\dive 4\clip.mp4".
    /// </summary>
    [Route(HttpVerbs.Put, "/filename")]
    public void SetFilename(string filename) => recorder.SetFilenameIE(filename);

    [Route(HttpVerbs.Get, "/status")]
    public string GetStatus() => recorder.GetStatus();
}
