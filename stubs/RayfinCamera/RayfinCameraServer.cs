// Stand-in for the Rayfin camera's HTTP API (http://{ip}:8080/api/...), the device that the program's
// RestHelper and Rayfin services talk to. The camera is not rebuilt: this small HttpListener server on
// 127.0.0.1 keeps the values set through it and hands them back, serves the state it is given with
// what was set over it, lists, serves and deletes the files it is given, and answers the time. Its
// routes are the camera's settings the program uses (Settings, each with its state key), the actions
// that switch one of them (Actions) and the commands it only acknowledges (Commands); others are 404.
//   GET  {setting}/{value} stores value (JSON: number, true/false or text) under the setting;
//                          up/in/far and down/out/near step its number by 1 instead
//   GET  {route}           the value stored under {route}, else the setting's state entry; 404 when none
//   GET  {action}          sets its setting (recording/startwithfeedback: recording/isrecording true, ...)
//   POST {route}           stores the body under {route} and answers it
//   GET  state/full, POST state/partial ["group", ...]   the State entries with the settings set over
//                          them (all, or "group.*")
//   GET  pantilt/move/{pan}/{tilt} moves the head at those speeds (per second), pantilt/stop stops it,
//                          pantilt/state {"pan": ..., "tilt": ...} gives where it is
//   GET  files/list, files/download/{name}, files/downloadthumbnail/{name}, files/delete/{name}
//   GET  still/take (the Picture), still/takeandsavewithfeedback (saves the Picture as a file, answers its name)
//   GET  time (milliseconds since the Unix epoch, UTC), time/{milliseconds} sets the clock
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Stubs.RayfinCamera
{
    public sealed class RayfinCameraServer : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly object gate = new();
        private long clockOffset;
        private int stillCount;
        private double pan, tilt, panSpeed, tiltSpeed;
        private DateTime movedAt = DateTime.Now;

        /// <summary>The camera's settings the program uses, as route to state key (null when the state has none).</summary>
        private static readonly Dictionary<string, string> Settings = new()
        {
            ["app/version"] = "app.Version", ["device/serialnumber"] = "device.SerialNumber", ["device/romversion"] = "device.RomVersion",
            ["device/nickname"] = "device.Nickname", ["device/ping"] = null, ["lens/type"] = "lens.LensType", ["lens/zoom"] = "lens.ZoomLevel",
            ["lens/focus"] = "focus.FocusValue", ["lens/focus/isauto"] = "focus.IsAutoFocus", ["lens/focus/islocked"] = null, ["lens/focus/limit"] = null,
            ["exposure/isauto"] = "exposure.IsAutoExposure", ["exposure/ev"] = "exposure.ExposureValue", ["exposure/iso"] = "iso.ISOValue",
            ["exposure/shutter"] = "shutter.ShutterNanoseconds", ["exposure/shutter/islocked"] = "shutter.IsShutterLocked", ["exposure/shutter/limit"] = null,
            ["exposure/strobecompensation"] = "strobecompensation.ExposureStops", ["whitebalance/mode"] = "whitebalance.WhiteBalanceMode",
            ["whitebalance/redchannel"] = "whitebalance.RedChannel", ["whitebalance/greenchannel"] = "whitebalance.GreenChannel",
            ["whitebalance/bluechannel"] = "whitebalance.BlueChannel", ["whitebalance/list"] = null, ["led/lamp/ison"] = "led.IsLEDOn",
            ["led/lamp/brightness"] = "led.LampBrightness", ["led/strobe/isenabled"] = "led.IsStrobeEnabled", ["led/strobe/brightness"] = "led.StrobeBrightness",
            ["laser/ison"] = "laser.IsOn", ["multisense/ison"] = "multisense.IsOn", ["still/imageformat"] = "still.ImageFormat",
            ["still/jpegquality"] = "still.JPEGQuality", ["still/ismonoenabled"] = "still.IsMonoEnabled", ["still/filenametemplate"] = "still.FilenameTemplate",
            ["still/directorytemplate"] = "still.DirectoryTemplate", ["still/rdi/rate"] = null, ["still/rdi/isrdiing"] = null, ["still/rdi/actualrate"] = null,
            ["recording/filenametemplate"] = "recording.FilenameTemplate", ["recording/directorytemplate"] = "recording.DirectoryTemplate",
            ["recording/isrecording"] = null, ["recording/encoder"] = null, ["recording/preset"] = null, ["recording/resolution"] = null, ["recording/duration"] = null,
            ["time/timezone"] = "time.TimeZone", ["time/ntp/isenabled"] = "time.IsAuto", ["time/ntp/server"] = "ntp.Server", ["time/ntp/driftthreshold"] = null,
            ["videooutput/output"] = null, ["videooutput/supportedoutputmodes"] = null, ["videooutput/videoconverter"] = null, ["auxinput/device"] = null,
            ["network/connectionspeed"] = "network.ConnectionSpeed", ["network/enablestaticip"] = null, ["network/enabledhcp"] = null,
            ["script/isexecuting"] = "script.IsScriptExecuting", ["rtsp/get"] = null,
        };

        /// <summary>Actions, each setting one setting to a value.</summary>
        private static readonly Dictionary<string, (string Setting, string Value)> Actions = new()
        {
            ["lens/focus/auto"] = ("lens/focus/isauto", "true"), ["lens/focus/manual"] = ("lens/focus/isauto", "false"),
            ["exposure/auto"] = ("exposure/isauto", "true"), ["exposure/manual"] = ("exposure/isauto", "false"),
            ["exposure/shutter/lock"] = ("exposure/shutter/islocked", "true"), ["exposure/shutter/unlock"] = ("exposure/shutter/islocked", "false"),
            ["recording/startwithfeedback"] = ("recording/isrecording", "true"), ["recording/stop"] = ("recording/isrecording", "false"),
            ["still/rdi/startwithfeedback"] = ("still/rdi/isrdiing", "true"), ["still/rdi/stop"] = ("still/rdi/isrdiing", "false"),
        };

        /// <summary>Commands the camera carries out on itself; they are acknowledged (routes starting so).</summary>
        private static readonly string[] Commands =
        {
            "device/reboot", "capture/restart", "multisense/zero", "rtsp/update", "exposure/loadsettings",
            "exposure/shutter/limit/set", "exposure/shutter/limit/reset", "lens/focus/region/", "lens/focus/limit/", "whitebalance/add/mode/", "whitebalance/delete/mode/", "whitebalance/custom",
        };

        private static readonly Dictionary<string, int> Steps = new() { ["up"] = 1, ["in"] = 1, ["far"] = 1, ["down"] = -1, ["out"] = -1, ["near"] = -1 };

        public RayfinCameraServer(string address = "127.0.0.1", int port = 8080)
        {
            listener.Prefixes.Add($"http://{address}:{port}/api/");
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>Route (without "api/" and outer slashes) to its JSON reply.</summary>
        public Dictionary<string, string> Values { get; } = new() { ["device/ping"] = "\"pong\"" };

        /// <summary>The camera state as "group.Key" to text.</summary>
        public Dictionary<string, string> State { get; } = new();

        public Dictionary<string, byte[]> Files { get; } = new();

        public byte[] Picture { get; set; } = { 0xFF, 0xD8, 0xFF, 0xD9 };

        public void Dispose() => listener.Close();

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Still escaped here, so an escaped "/" inside a value does not split the route.
                var route = context.Request.Url!.AbsolutePath.Trim('/').Substring("api".Length).Trim('/');
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                (int status, byte[] reply) answer;
                lock (gate)
                {
                    answer = context.Request.HttpMethod == "POST" ? Post(route, body) : Get(route);
                }
                context.Response.StatusCode = answer.status;
                await context.Response.OutputStream.WriteAsync(answer.reply);
                context.Response.Close();
            }
        }

        private (int, byte[]) Get(string route)
        {
            var slash = route.LastIndexOf('/');
            var parent = slash < 0 ? string.Empty : Uri.UnescapeDataString(route[..slash]);
            var last = Uri.UnescapeDataString(route[(slash + 1)..]);
            route = Uri.UnescapeDataString(route);

            if (route == "state/full")
                return Json(JsonSerializer.Serialize(FullState()));
            if (route == "files/list")
                return Json(JsonSerializer.Serialize(Files.Keys.ToList()));
            if (parent is "files/download" or "files/downloadthumbnail")
                return Files.TryGetValue(last, out var file) ? (200, file) : (404, Array.Empty<byte>());
            if (parent == "files/delete")
                return Json(Files.Remove(last) ? "true" : "false");
            if (route == "still/take")
                return (200, Picture);
            if (route == "still/takeandsavewithfeedback")
            {
                var name = $"IMG_{++stillCount:0000}.jpg";
                Files[name] = Picture;
                return Json(JsonSerializer.Serialize(name));
            }
            if (route == "time")
                return Json((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset).ToString(CultureInfo.InvariantCulture));
            if (parent == "time" && long.TryParse(last, out var milliseconds))
            {
                clockOffset = milliseconds - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return Json("true");
            }
            if (route.StartsWith("pantilt/", StringComparison.Ordinal))
                return PanTilt(route.Split('/'));
            if (Values.TryGetValue(route, out var value))
                return Json(value);
            if (Settings.TryGetValue(route, out var key))
                return key != null && State.TryGetValue(key, out var text) ? Json(ToJson(text)) : (404, Array.Empty<byte>());
            if (Actions.TryGetValue(route, out var action))
            {
                Values[action.Setting] = action.Value;
                return Json("true");
            }
            if (Commands.Any(c => c.EndsWith('/') ? route.StartsWith(c, StringComparison.Ordinal) : route == c))
                return Json("true");
            if (!Settings.ContainsKey(parent))
                return (404, Array.Empty<byte>());

            if (Steps.TryGetValue(last, out var step))
            {
                var now = Values.TryGetValue(parent, out var stored) ? stored : Settings[parent] != null && State.TryGetValue(Settings[parent], out var text) ? text : "0";
                last = ((double.TryParse(now, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0) + step).ToString(CultureInfo.InvariantCulture);
            }

            Values[parent] = ToJson(last);
            return Json(Values[parent]);
        }

        /// <summary>The State entries with the settings set through the routes over them.</summary>
        private Dictionary<string, string> FullState()
        {
            var state = new Dictionary<string, string>(State);
            foreach (var (route, key) in Settings)
            {
                if (key != null && Values.TryGetValue(route, out var json))
                    state[key] = json.StartsWith('"') ? JsonSerializer.Deserialize<string>(json) : json;
            }

            return state;
        }

        /// <summary>The head moves at the speeds of the last move until stopped.</summary>
        private (int, byte[]) PanTilt(string[] parts)
        {
            var now = DateTime.Now;
            pan += panSpeed * (now - movedAt).TotalSeconds;
            tilt += tiltSpeed * (now - movedAt).TotalSeconds;
            movedAt = now;
            if (parts.Length == 4 && parts[1] == "move" && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var panTo) && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var tiltTo))
                (panSpeed, tiltSpeed) = (panTo, tiltTo);
            else if (parts.Length == 2 && parts[1] == "stop")
                (panSpeed, tiltSpeed) = (0, 0);
            else if (parts.Length == 2 && parts[1] == "state")
                return Json(JsonSerializer.Serialize(new Dictionary<string, string> { ["pan"] = ((int)Math.Round(pan)).ToString(CultureInfo.InvariantCulture), ["tilt"] = ((int)Math.Round(tilt)).ToString(CultureInfo.InvariantCulture) }));
            else if (!(parts.Length == 2 && parts[1] == "disableendstops"))
                return (404, Array.Empty<byte>());

            return Json("true");
        }

        private (int, byte[]) Post(string route, string body)
        {
            route = Uri.UnescapeDataString(route);
            if (route == "state/partial")
            {
                var groups = JsonSerializer.Deserialize<List<string>>(body) ?? new();
                var part = FullState().Where(s => groups.Any(g => s.Key.StartsWith(g + ".", StringComparison.OrdinalIgnoreCase)))
                    .ToDictionary(s => s.Key, s => s.Value);
                return Json(JsonSerializer.Serialize(part));
            }

            Values[route] = body;
            return Json(body);
        }

        private static string ToJson(string text)
        {
            if (bool.TryParse(text, out var flag))
                return flag ? "true" : "false";
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return text;
            return JsonSerializer.Serialize(text);
        }

        private static (int, byte[]) Json(string json) => (200, Encoding.UTF8.GetBytes(json));
    }
}
