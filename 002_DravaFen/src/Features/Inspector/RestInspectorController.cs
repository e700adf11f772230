/*
 * Maps HTTP verbs and paths onto InspectorService calls with no logic of its own, so every rule
 * about directories, events, recording and streaming lives in that service. Results go back
 * through EmbedIO's response serializer, so dictionaries and lists arrive as JSON objects and
 * arrays. Void and plain Task routes answer with an empty body once the call finishes. Async
 * routes complete only when the service's task does, so a slow start or stop holds the request
 * open.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using SoldeNia.WPF.Features.Recording;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector;

/// <summary>
/// /api/inspector on port 13000: the inspection as a remote client drives it. Each route hands its
/// route, query or body values to the inspector service and answers with what the service returns.
/// </summary>
[Obfuscation(Exclude = true)]
public class RestInspectorController : WebApiController
{
    /// <summary>
    /// The one service every route delegates to; the controller keeps no other state.
    /// </summary>
    private readonly InspectorService inspectorService;

    public RestInspectorController(InspectorService inspectorService)
    {
        this.inspectorService = inspectorService;
    }

    /// <summary>
    /// The body is read into a string-to-string map before the service sees it; the GET on the same
    /// path returns a map of the same type.
    /// </summary>
    [Route(HttpVerbs.Post, "/configuration")]
    public async Task ConfigureInspectionAsync() =>
        inspectorService.ConfigureInspection(await HttpContext.GetRequestDataAsync<Dictionary<string, string>>());

    [Route(HttpVerbs.Get, "/configuration")]
    public Dictionary<string, string> GetInspectionConfiguration() => inspectorService.GetInspectionConfiguration();

    [Route(HttpVerbs.Get, "/inputs/count")]
    public int CountInputs() => inspectorService.CountInputs();

    [Route(HttpVerbs.Get, "/channels")]
    public Dictionary<int, string> GetStartedChannelNames() => inspectorService.GetStartedChannelNames();

    [Route(HttpVerbs.Get, "/drives")]
    public Dictionary<string, IEnumerable<string>> GetAllDrives() => inspectorService.GetAllDrives();

    [Route(HttpVerbs.Get, "/directories")]
    public Dictionary<string, IEnumerable<string>> GetDirectories(string directory) => inspectorService.GetDirectories(directory);

    /// <summary>
    /// The "/recursive" and "/count" segments are fixed, so they stay separate routes from plain
    /// "/directories", which takes its directory as a parameter rather than a path segment.
    /// </summary>
    [Route(HttpVerbs.Get, "/directories/recursive")]
    public Dictionary<string, string> GetDirectoriesRecursive(string directory) => inspectorService.GetDirectoriesRecursive(directory);

    [Route(HttpVerbs.Get, "/directories/count")]
    public Dictionary<string, int> GetDirectoryContentsCount(string directory) => inspectorService.GetDirectoryContentsCount(directory);

    /// <summary>
    /// Shares its path with the GET listing above; only the verb tells creation from listing.
    /// </summary>
    [Route(HttpVerbs.Post, "/directories")]
    public void CreateDirectory(string directory) => inspectorService.CreateDirectory(directory);

    [Route(HttpVerbs.Get, "/inspections")]
    public IEnumerable<string> GetPreviousInspections() => inspectorService.GetPreviousInspections();

    [Route(HttpVerbs.Get, "/inspections/directories")]
    public IEnumerable<string> GetAllInspectionDirectories() => inspectorService.GetAllInspectionDirectories();

    /// <summary>
    /// The start, directory and remove routes pass the directory string straight through; any check
    /// of it happens in the service.
    /// </summary>
    [Route(HttpVerbs.Post, "/inspections/start")]
    public void StartInspection(string directory) => inspectorService.StartInspection(directory);

    [Route(HttpVerbs.Put, "/inspections/directory")]
    public void SetInspectionDirectory(string directory) => inspectorService.SetInspectionDirectory(directory);

    [Route(HttpVerbs.Post, "/inspections/remove")]
    public void RemoveInspection(string directory) => inspectorService.RemoveInspection(directory);

    [Route(HttpVerbs.Put, "/templates/directory")]
    public void SetDirectoryTemplate(string directoryTemplate) => inspectorService.SetDirectoryTemplate(directoryTemplate);

    [Route(HttpVerbs.Put, "/templates/filename")]
    public void SetFilenameTemplate(string filename) => inspectorService.SetFilenameTemplate(filename);

    /// <summary>
    /// The minute count is passed on unchanged; zero or negative values are not rejected here.
    /// </summary>
    [Route(HttpVerbs.Put, "/split")]
    public void SetFileSplit(int splitTimeMinutes) => inspectorService.SetFileSplit(splitTimeMinutes);

    [Route(HttpVerbs.Put, "/reevaluatetags")]
    public void SetReevaluateTags(bool value) => inspectorService.SetReevaluateTags(value);

    [Route(HttpVerbs.Get, "/data/fields")]
    public IEnumerable<string> GetDataFields() => inspectorService.GetDataFields();

    [Route(HttpVerbs.Get, "/events")]
    public IEnumerable<string> GetEvents() => inspectorService.GetEventsAsync();

    /// <summary>
    /// GET and POST on this path differ by verb: GET reads the event's details, POST takes the
    /// event and answers with the service's string.
    /// </summary>
    [Route(HttpVerbs.Get, "/events/{eventName}")]
    public Dictionary<string, string> GetEventInfo(string eventName) => inspectorService.GetEventInfo(eventName);

    /// <summary>
    /// The extra "/csv" segment makes this a route of its own, apart from the event details.
    /// </summary>
    [Route(HttpVerbs.Get, "/events/{eventName}/csv")]
    public string GetDataForEventCSV(string eventName) => inspectorService.GetDataForEventCSV(eventName);

    [Route(HttpVerbs.Post, "/events/{eventName}")]
    public Task<string> TakeEventAsync(string eventName) => inspectorService.TakeEventAsync(eventName);

    /// <summary>
    /// The signature gives note and data empty-string defaults and timestamp none; all four go to
    /// the service in the order shown.
    /// </summary>
    [Route(HttpVerbs.Post, "/eventlog")]
    public Task<string> LogEventAsync(DateTime timestamp, string eventName, string note = "", string data = "") =>
        inspectorService.LogEventAsync(timestamp, eventName, note, data);

    [Route(HttpVerbs.Get, "/timestamp")]
    public string GetTimestamp() => inspectorService.GetTimestamp();

    [Route(HttpVerbs.Get, "/recording")]
    public bool IsRecording() => inspectorService.IsRecording();

    [Route(HttpVerbs.Get, "/recording/state")]
    public RecordingStates GetRecordingState() => inspectorService.GetRecordingState();

    /// <summary>
    /// Gives a state per int key, where the singular route above gives one state.
    /// </summary>
    [Route(HttpVerbs.Get, "/recording/states")]
    public Dictionary<int, RecordingStates> GetRecordingStates() => inspectorService.GetRecordingStates();

    [Route(HttpVerbs.Post, "/recording/start")]
    public Task StartRecordingAsync() => inspectorService.StartRecordingAsync();

    [Route(HttpVerbs.Post, "/recording/stop")]
    public Task StopRecordingAsync() => inspectorService.StopRecordingAsync();

    /// <summary>
    /// StartClip and StopClip return tasks, so the request ends only when the clip start or stop
    /// finishes.
    /// </summary>
    [Route(HttpVerbs.Post, "/clip/start")]
    public Task StartClipAsync() => inspectorService.StartClip();

    [Route(HttpVerbs.Post, "/clip/stop")]
    public Task StopClipAsync() => inspectorService.StopClip();

    /// <summary>
    /// Runs synchronously and answers the service's bool, unlike the async framegrab route in
    /// PictureController.
    /// </summary>
    [Route(HttpVerbs.Post, "/framegrab")]
    public bool TakeFramegrab() => inspectorService.TakeFramegrab();

    [Route(HttpVerbs.Post, "/streaming/addresses")]
    public Task<Dictionary<int, string>> CreateAddressesAsync(string ipAddress) => inspectorService.CreateAddressesAsync(ipAddress);

    /// <summary>
    /// The index comes from the path and is handed on as is; this controller has no range check
    /// like OverlayController's.
    /// </summary>
    [Route(HttpVerbs.Post, "/streaming/start/{index}")]
    public Task<string> StartStreamingAsync(int index) => inspectorService.StartStreamingAsync(index);

    /// <summary>
    /// Takes no index, so no channel is named when streaming stops.
    /// </summary>
    [Route(HttpVerbs.Post, "/streaming/stop")]
    public void StopStreaming() => inspectorService.StopStreaming();

    [Route(HttpVerbs.Get, "/audio/connected")]
    public bool IsAudioConnected() => inspectorService.IsAudioConnected();

    [Route(HttpVerbs.Get, "/audio/recording")]
    public bool IsAudioRecording() => inspectorService.IsAudioRecording();

    /// <summary>
    /// The address is handed to the service unchanged; its state is read back through the two audio
    /// GET routes above.
    /// </summary>
    [Route(HttpVerbs.Post, "/audio")]
    public void OpenAudioStream(string address) => inspectorService.OpenAudioStream(address);
}
