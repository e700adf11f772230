/*
 * Exposes HTTP endpoints that change recorder settings and start or stop the recorders in the
 * array given to the constructor. A POST to /apply reads the body as a string-keyed dictionary. It
 * can narrow the target to one recorder by its zero-based Id, then passes the dictionary to
 * ApplySettings, which sets each recognised key on every targeted recorder. Absent keys leave the
 * recorders unchanged, and a value that cannot be used ends the request with a 400 error.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using DravaFen.Features.Recording;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Inspector.API;

[Obfuscation(Exclude = true)]
public class RecorderSettingsController : WebApiController
{
    /// <summary>
    /// Shared by every request. The apply endpoint never replaces it; an Id only narrows a local
    /// copy of the selection.
    /// </summary>
    private readonly SoldeNiaRecorder[] recordingVMs;

    public RecorderSettingsController(SoldeNiaRecorder[] recordingVMs)
    {
        this.recordingVMs = recordingVMs;
    }

    [Route(HttpVerbs.Post, "/apply")]
    public async Task ApplySettingsAsync()
    {
        Dictionary<string, object> input = await HttpContext.GetRequestDataAsync<Dictionary<string, object>>();
        
        SoldeNiaRecorder[] recVMs = recordingVMs;
        // Check if the request contains the ID of the recording VM
        if (input.ContainsKey("Id"))
        {
            // Id arrives as an object, so it is turned to text before parsing; for example "2"
            // selects the third recorder.
            if (int.TryParse(input["Id"].ToString(), out int id))
            {
                // Bounds check on the zero-based index: with three recorders, Id 3 or -1 gives a
                // 400 error instead of an index exception.
                if (id < 0 || recVMs.Count() <= id)
                {
                    throw HttpException.BadRequest($"No recording VM found with Id {id}.");
                }

                // Replaces the local target list with a one-element array, so the settings below
                // touch only that recorder.
                recVMs = new[] { recVMs.ToArray()[id] };
            }
            else
            {
                throw HttpException.BadRequest("Id is invalid.");
            }
        }

        // Without an Id in the body, the settings go to every recorder.
        ApplySettings(recVMs, input);
    }

    [Route(HttpVerbs.Get, "/startall")]
    public async Task StartAllAsync()
    {
        foreach (var r in recordingVMs)
        {
            // A recorder is started only if at least one of its inputs reports IsStarted as true,
            // and recorders are awaited one after another.
            if (r.Inputs.Any(i => i.IsStarted == true))
            {
                await r.StartAsync();
            }
        }
    }

    [Route(HttpVerbs.Get, "/stopall")]
    public async Task StopAllAsync()
    {
        foreach (var r in recordingVMs)
        {
            // Every recorder is stopped in turn, with no check of its inputs.
            await r.StopAsync();
        }
    }

    /// <summary>
    /// Keys are checked in a fixed order and each is applied to all given recorders. When one key
    /// fails, the keys handled before it are already set and the keys after it are not applied.
    /// </summary>
    private void ApplySettings(SoldeNiaRecorder[] recordingVMs, Dictionary<string, object> input)
    {
        if (input.ContainsKey("Bitrate"))
        {
            // Numeric and boolean values are parsed once before the loop, so an unparsable value
            // rejects the request without touching any recorder for that key.
            if (int.TryParse(input["Bitrate"].ToString(), out int bitrate))
            {
                foreach (var r in recordingVMs)
                {
                    r.Bitrate = bitrate;
                }
            }
            else
            {
                throw HttpException.BadRequest($"Bitrate {input["Bitrate"]} is invalid.");
            }
        }

        if (input.ContainsKey("Directory"))
        {
            foreach (var r in recordingVMs)
            {
                try
                {
                    // The directory object is built from the text value once per recorder. Any
                    // exception while building or assigning it becomes a 400 error, after earlier
                    // recorders in the list may already have been changed.
                    r.Directory = new(input["Directory"].ToString()!);
                }
                catch
                {
                    throw HttpException.BadRequest($"Directory {input["Directory"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("DirectoryTemplate"))
        {
            foreach (var r in recordingVMs)
            {
                try
                {
                    // The text itself is not checked here; only an exception raised during the
                    // assignment turns into a 400 error.
                    r.DirectoryTemplate = input["DirectoryTemplate"].ToString()!;
                }
                catch
                {
                    throw HttpException.BadRequest($"Directory template {input["DirectoryTemplate"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("Encoder"))
        {
            foreach (var r in recordingVMs)
            {
                try
                {
                    r.Encoder = input["Encoder"].ToString()!;
                }
                catch
                {
                    throw HttpException.BadRequest($"Encoder {input["Encoder"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("FilenameTemplate"))
        {
            foreach (var r in recordingVMs)
            {
                try
                {
                    r.FilenameTemplate = input["FilenameTemplate"].ToString()!;
                }
                catch
                {
                    throw HttpException.BadRequest($"Filename {input["FilenameTemplate"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("FrameRate"))
        {
            if (int.TryParse(input["FrameRate"].ToString(), out int frameRate))
            {
                foreach (var r in recordingVMs)
                {
                    r.FrameRate = frameRate;
                }
            }
            else
            {
                throw HttpException.BadRequest($"Frame rate {input["FrameRate"]} is invalid.");
            }
        }

        if (input.ContainsKey("IsSmartEncoding"))
        {
            // bool.TryParse accepts only true or false, in any letter case, so values such as 1 or
            // yes are rejected.
            if (bool.TryParse(input["IsSmartEncoding"].ToString(), out bool isSmart))
            {
                foreach (var r in recordingVMs)
                {
                    r.IsSmartEncoding = isSmart;
                }
            }
            else
            {
                throw HttpException.BadRequest($"IsSmartRecording {input["IsSmartEncoding"]} is invalid.");
            }
        }

        if (input.ContainsKey("ReevaluateTagsOnSplit"))
        {
            if (bool.TryParse(input["ReevaluateTagsOnSplit"].ToString(), out bool reevaluateTags))
            {
                foreach (var r in recordingVMs)
                {
                    r.ReevaluateTagsOnSplit = reevaluateTags;
                }
            }
            else
            {
                throw HttpException.BadRequest($"ReevaluateTagsOnSplit {input["ReevaluateTagsOnSplit"]} is invalid.");
            }
        }

        if (input.ContainsKey("Resolution"))
        {
            foreach (var r in recordingVMs)
            {
                try
                {
                    // Size.Parse reads two numbers such as "1920,1080". The cast to int drops any
                    // fraction, so "1280.7,720" becomes 1280 by 720.
                    var s = System.Windows.Size.Parse(input["Resolution"].ToString());
                    r.Resolution = new((int)s.Width, (int)s.Height);
                }
                catch
                {
                    throw HttpException.BadRequest($"Resolution {input["Resolution"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("SplitTimeMinutes"))
        {
            if (int.TryParse(input["SplitTimeMinutes"].ToString(), out int splitTimeMinutes))
            {
                foreach (var r in recordingVMs)
                {
                    r.SplitTimeMinutes = splitTimeMinutes;
                }
            }
            else
            {
                throw HttpException.BadRequest($"SplitTimeInMinutes {input["SplitTimeMinutes"]} is invalid.");
            }
        }
    }
}
