// Stand-in for the Rayfin camera's HTTP API (http://{ip}:8080/api/...), the device that the program's
// RestHelper and Rayfin services talk to. The camera is not rebuilt: this small HttpListener server on
// 127.0.0.1 keeps the values set through it and hands them back, serves the state it is given, lists,
// serves and deletes the files it is given, and answers the time.
//   GET  {route}/{value}   stores value (JSON: number, true/false or text) under {route}, unless
//                          {route}/{value} itself holds a value
//   GET  {route}           the value stored under {route}; 404 when there is none
//   POST {route}           stores the body under {route} and answers it
//   GET  state/full, POST state/partial ["group", ...]   the State entries (all, or "group.*")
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
                return Json(JsonSerializer.Serialize(State));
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
            if (Values.TryGetValue(route, out var value))
                return Json(value);
            if (parent.Length == 0)
                return (404, Array.Empty<byte>());

            Values[parent] = ToJson(last);
            return Json(Values[parent]);
        }

        private (int, byte[]) Post(string route, string body)
        {
            route = Uri.UnescapeDataString(route);
            if (route == "state/partial")
            {
                var groups = JsonSerializer.Deserialize<List<string>>(body) ?? new();
                var part = State.Where(s => groups.Any(g => s.Key.StartsWith(g + ".", StringComparison.OrdinalIgnoreCase)))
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
