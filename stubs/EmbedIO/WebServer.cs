// Stand-in for the EmbedIO web server package (not served by any registry): a small working server on
// System.Net.HttpListener. It routes requests to WebApiController methods by their Route attributes,
// binds route and query values to method parameters and writes return values as JSON.
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace EmbedIO
{
    public enum HttpListenerMode
    {
        EmbedIO,
        Microsoft,
    }

    /// <summary>
    /// This stub has only Get, Post and Put. EmbedIO's HttpVerbs also has Any, Delete, Head,
    /// Options and Patch, so a route for any other verb can't be declared here.
    /// </summary>
    public enum HttpVerbs
    {
        Get,
        Post,
        Put,
    }

    public class WebServerOptions
    {
        internal List<string> UrlPrefixes { get; } = new();

        public HttpListenerMode Mode { get; private set; } = HttpListenerMode.EmbedIO;

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix.EndsWith("/") ? urlPrefix : urlPrefix + "/");
            return this;
        }

        // Both modes use System.Net.HttpListener here.
        public WebServerOptions WithMode(HttpListenerMode mode)
        {
            Mode = mode;
            return this;
        }
    }

    public class WebServer : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly List<WebApiModule> modules = new();
        private string corsOrigins;
        private string corsHeaders;
        private string corsMethods;

        public WebServer(Action<WebServerOptions> configure)
        {
            var options = new WebServerOptions();
            configure(options);
            foreach (var prefix in options.UrlPrefixes)
                listener.Prefixes.Add(prefix);
        }

        public WebServer WithCors(string origins, string headers, string methods)
        {
            corsOrigins = origins;
            corsHeaders = headers;
            corsMethods = methods;
            return this;
        }

        // No session state is kept; the call only keeps the builder chain.
        public WebServer WithLocalSessionManager() => this;

        public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure(module);
            modules.Add(module);
            // Longest base route first, so "/api/a/b" wins over "/api/a".
            modules.Sort((a, b) => b.BaseRoute.Length.CompareTo(a.BaseRoute.Length));
            return this;
        }

        /// <summary>Listens until the token is cancelled or the server is disposed.</summary>
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            listener.Start();
            using var registration = cancellationToken.Register(() => listener.Stop());
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    if (!listener.IsListening)
                        break;
                    continue;
                }

                _ = Task.Run(() => HandleAsync(context));
            }
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (corsOrigins != null)
                {
                    response.AddHeader("Access-Control-Allow-Origin", corsOrigins);
                    response.AddHeader("Access-Control-Allow-Headers", corsHeaders);
                    response.AddHeader("Access-Control-Allow-Methods", corsMethods);
                    if (context.Request.HttpMethod == "OPTIONS")
                    {
                        response.StatusCode = 200;
                        return;
                    }
                }

                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                foreach (var module in modules)
                {
                    string rest;
                    if (module.BaseRoute.Length == 0)
                        rest = path;
                    else if (path.Equals(module.BaseRoute, StringComparison.OrdinalIgnoreCase))
                        rest = "";
                    else if (path.StartsWith(module.BaseRoute + "/", StringComparison.OrdinalIgnoreCase))
                        rest = path.Substring(module.BaseRoute.Length);
                    else
                        continue;

                    if (await module.TryHandleAsync(new HttpContextImpl(context), rest))
                        return;
                }

                throw new HttpException(404, "Not found.");
            }
            catch (HttpException e)
            {
                await WriteTextAsync(response, e.StatusCode, e.Message);
            }
            catch (Exception e)
            {
                await WriteTextAsync(response, 500, e.Message);
            }
            finally
            {
                try { response.Close(); } catch { }
            }
        }

        private static async Task WriteTextAsync(HttpListenerResponse response, int statusCode, string text)
        {
            response.StatusCode = statusCode;
            response.ContentType = "text/plain; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            await response.OutputStream.WriteAsync(bytes);
        }
    }

    public interface IHttpContext
    {
        /// <summary>
        /// Request and Response here are the System.Net listener objects themselves. EmbedIO's
        /// IHttpContext exposes its own IHttpRequest and IHttpResponse interfaces instead, along
        /// with further members.
        /// </summary>
        HttpListenerRequest Request { get; }

        HttpListenerResponse Response { get; }
    }

    internal class HttpContextImpl : IHttpContext
    {
        public HttpContextImpl(HttpListenerContext context)
        {
            Request = context.Request;
            Response = context.Response;
        }

        public HttpListenerRequest Request { get; }

        public HttpListenerResponse Response { get; }
    }

    public static class HttpContextExtensions
    {
        internal static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>Reads the request body as JSON; a body that is not valid JSON for T gives 400.</summary>
        public static async Task<T> GetRequestDataAsync<T>(this IHttpContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8);
            string body = await reader.ReadToEndAsync();
            try
            {
                return JsonSerializer.Deserialize<T>(body, ReadOptions);
            }
            catch (Exception e) when (e is JsonException || e is NotSupportedException)
            {
                throw HttpException.BadRequest(e.Message);
            }
        }
    }

    public class HttpException : Exception
    {
        public HttpException(int statusCode, string message = null)
            : base(message ?? "")
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }

        public static HttpException BadRequest(string message = null) => new(400, message);
    }
}

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }

        public string Route { get; }
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; }

        public HttpListenerRequest Request => HttpContext.Request;

        public HttpListenerResponse Response => HttpContext.Response;
    }

    public class WebApiModule
    {
        private static readonly JsonSerializerOptions WriteOptions = new();
        private readonly List<(Func<WebApiController> Factory, MethodInfo Method, RouteAttribute Route)> routes = new();

        internal WebApiModule(string baseRoute)
        {
            BaseRoute = baseRoute.TrimEnd('/');
        }

        public string BaseRoute { get; }

        public WebApiModule WithController<TController>()
            where TController : WebApiController, new()
            => WithController(() => new TController());

        public WebApiModule WithController<TController>(Func<TController> factory)
            where TController : WebApiController
        {
            foreach (var method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                    routes.Add((() => factory(), method, route));
            return this;
        }

        internal async Task<bool> TryHandleAsync(IHttpContext context, string path)
        {
            string[] pathParts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var (factory, method, route) in routes)
            {
                if (!route.Verb.ToString().Equals(context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                    continue;
                var routeValues = Match(route.Route, pathParts);
                if (routeValues == null)
                    continue;

                object[] args = method.GetParameters()
                    .Select(p => Bind(p, routeValues, context.Request.QueryString[p.Name]))
                    .ToArray();
                var controller = factory();
                controller.HttpContext = context;

                object result;
                try
                {
                    result = method.Invoke(controller, args);
                    if (result is Task task)
                    {
                        await task;
                        result = method.ReturnType.IsGenericType
                            ? method.ReturnType.GetProperty("Result").GetValue(task)
                            : null;
                    }
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }

                var response = context.Response;
                response.StatusCode = 200;
                bool hasResult = method.ReturnType != typeof(void) && method.ReturnType != typeof(Task);
                if (hasResult)
                {
                    response.ContentType = "application/json; charset=utf-8";
                    // Return values are serialized with System.Text.Json and its default options.
                    // EmbedIO's default response serializer is the JSON formatter of Swan, so
                    // field names and formats of the output may differ.
                    byte[] json = JsonSerializer.SerializeToUtf8Bytes(result, result?.GetType() ?? typeof(object), WriteOptions);
                    await response.OutputStream.WriteAsync(json);
                }
                return true;
            }
            return false;
        }

        private static Dictionary<string, string> Match(string route, string[] pathParts)
        {
            string[] routeParts = route.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (routeParts.Length != pathParts.Length)
                return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < routeParts.Length; i++)
            {
                // A segment in braces is a parameter, and a route matches only a path with exactly
                // as many segments. An optional parameter such as "{id?}" therefore never matches
                // a shorter path here and keeps the "?" in its key, whereas EmbedIO routes accept
                // optional parameters.
                if (routeParts[i].StartsWith("{") && routeParts[i].EndsWith("}"))
                    values[routeParts[i].Trim('{', '}')] = Uri.UnescapeDataString(pathParts[i]);
                else if (!routeParts[i].Equals(pathParts[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return values;
        }

        private static object Bind(ParameterInfo parameter, Dictionary<string, string> routeValues, string queryValue)
        {
            // A parameter that is not among the route values is read from the query string under
            // its own name. EmbedIO binds such parameters only through attributes such as
            // QueryField.
            string text = routeValues.TryGetValue(parameter.Name, out var routeValue) ? routeValue : queryValue;
            if (text == null)
            {
                if (parameter.HasDefaultValue)
                    return parameter.DefaultValue;
                throw HttpException.BadRequest($"Missing value for '{parameter.Name}'.");
            }

            Type type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            try
            {
                if (type == typeof(string))
                    return text;
                if (type.IsEnum)
                    return Enum.Parse(type, text, true);
                if (type == typeof(Guid))
                    return Guid.Parse(text);
                return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw HttpException.BadRequest($"Value '{text}' is invalid for '{parameter.Name}'.");
            }
        }
    }
}
