/*
 * EmbedIO Web API controller that exposes GET /startall and GET /stopall, which start or stop
 * every edge output service it was given.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DravaFen.Features.Edge
{
    [Obfuscation(Exclude = true)]
    public class RestEdgeController : WebApiController
    {
        IEnumerable<EdgeOutputService> edgeOutputs;
        readonly EdgeSourcesService edgeSourcesService;

        public RestEdgeController(IEnumerable<EdgeOutputService> edgeOutputs,
            EdgeSourcesService edgeSourcesService)
        {
            this.edgeOutputs = edgeOutputs;
            this.edgeSourcesService = edgeSourcesService;
        }

        [Route(HttpVerbs.Get, "/startall")]
        public async Task StartAll()
        {
            // Answers 400 when the sources service reports no connection.
            if (!edgeSourcesService.IsConnected)
                throw HttpException.BadRequest("Not connected to edge server.");

            // Answers 400 unless at least one output has its input started.
            if (!edgeOutputs.Any(e => e.IsInputStarted))
                throw HttpException.BadRequest("There are no inputs started on any channels.");

            // Outputs start in order. An ArgumentNullException skips that output and the loop goes
            // on. An EdgeStreamingException ends the request with 400 and its message, and outputs
            // already started stay running.
            foreach (EdgeOutputService edgeOutput in edgeOutputs)
            {
                try
                {
                    await edgeOutput.StartAsync();
                }
                catch (ArgumentNullException) { }
                catch (EdgeStreamingException ex)
                {
                    throw HttpException.BadRequest(ex.Message);
                }
            }
        }

        [Route(HttpVerbs.Get, "/stopall")]
        public void StopAll()
        {
            // The tasks from StopAsync are not awaited, so the response does not wait for them.
            foreach (EdgeOutputService edgeOutput in edgeOutputs)
                edgeOutput.StopAsync();
        }
    }
}
