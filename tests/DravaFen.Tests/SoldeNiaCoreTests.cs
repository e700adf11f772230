/*
 * Tests core services over loopback HTTP. Sign-in validation and activation run against an
 * ActivationServer that refuses them. Presentation sources are listed from a one-shot HttpListener
 * serving fixed JSON, and the file logger writes to disk. Tests check both the returned result
 * and, where there is one, the event raised with it. The shared Device credentials feed the
 * validation and activation calls. Each test instance gets a fresh folder under the temp path,
 * deleted on dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Activation;
using DravaFen.Features.Channels;
using DravaFen.Features.Clients;
using DravaFen.Features.Cloud;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Identity;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Core.Services;
using SoldeNia.Standard.Models;
using Xunit;

namespace DravaFen.Tests
{
    public class SoldeNiaCoreTests : IDisposable
    {
        private readonly DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "soldenia-core-" + Guid.NewGuid()));

        public void Dispose() => folder.Delete(true);

        private static readonly ValidationCredentials Device = new() { Username = "00:11:22:33:44:55", Password = "00:11:22:33:44:55", NumberOfInputs = 2 };

        [Fact]
        public async Task SigningInIsRefusedByTheActivationServerAndWithoutOne()
        {
            var port = Loopback.FreePort();
            // The using block ends the server before the offline half runs, so nothing is
            // listening on that port afterwards.
            using (var server = new ActivationServer($"http://127.0.0.1:{port}/"))
            {
                var service = new ValidationService(new Uri($"http://127.0.0.1:{port}/"));
                ValidationResult raised = null;
                service.Validated += (_, e) => raised = e;

                var result = await service.ValidateAsync(Device, "2.2");

                // Requests counts what reached the server: exactly one call, with no retry.
                Assert.Equal(1, server.Requests);
                Assert.False(result.IsSuccess);
                Assert.Equal(HttpStatusCode.Forbidden, result.ResultCode);
                Assert.Empty(result.ClientInfo);
                // The Validated event must carry the very object that was returned.
                Assert.Same(result, raised);
                Assert.False(service.IsValid);
            }

            // With the server gone nothing answers, and that is a refusal as well.
            var offline = new ValidationService(new Uri($"http://127.0.0.1:{port}/"));
            var none = await offline.ValidateAsync(Device, "2.2");
            Assert.False(none.IsSuccess);
            // With nothing listening, the failure shows as ServiceUnavailable in the result rather
            // than as an exception, and IsValid stays false.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, none.ResultCode);
            Assert.False(offline.IsValid);
        }

        [Fact]
        public async Task ActivationIsAskedOfTheActivationServerAndRefused()
        {
            var port = Loopback.FreePort();
            using var server = new ActivationServer($"http://127.0.0.1:{port}/");
            var service = new ActivationService(2, new Uri($"http://127.0.0.1:{port}/"));
            ActivationResult raised = null;
            service.Activated += (_, e) => raised = e;

            var result = await service.ActivateAsync(Device.Username, Device.Password);

            Assert.Equal(1, server.Requests);
            Assert.False(result.IsSuccess);
            Assert.Empty(result.ClientInfo);
            Assert.Same(result, raised);
        }

        [Fact]
        public async Task PresentationSourcesListOnlyUnarchivedVideoPresentationsOfTheGroup()
        {
            var port = Loopback.FreePort();
            using var api = new HttpListener();
            api.Prefixes.Add($"http://127.0.0.1:{port}/");
            api.Start();
            string asked = null;
            // The listener answers exactly one request and records its path and query. A second
            // request would get no answer.
            _ = Task.Run(async () =>
            {
                var context = await api.GetContextAsync();
                asked = context.Request.Url.PathAndQuery;
                // Of three presentations, only Id 1 is both video-enabled and not archived, so it
                // alone should come back.
                var json = "[{\"Id\":1,\"Title\":\"Live\",\"IsVideoEnabled\":true}," +
                           "{\"Id\":2,\"Title\":\"Old\",\"IsVideoEnabled\":true,\"IsArchived\":true}," +
                           "{\"Id\":3,\"Title\":\"Data only\",\"IsVideoEnabled\":false}]";
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            });

            // The hub is never started, so no peer reports a channel.
            var hub = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{Loopback.FreePort()}/ClientHub").Build();
            // The peer and identity services share the unstarted hub; the MAPIService points at
            // the listener above.
            var sources = new PresentationSourcesService(new MAPIService(new Uri($"http://127.0.0.1:{port}/")), new PeerService(hub), new IdentityService(hub));

            var result = (await sources.GetPresentationSourcesAsync("group-7")).ToList();

            // The group id travels as a groupId query parameter on /presentations.
            Assert.Equal("/presentations?groupId=group-7", asked);
            var only = Assert.Single(result);
            Assert.Equal("Live", only.Presentation.Title);
            Assert.Empty(only.Channels);
            Assert.False(only.Presentation.IsStarted);
            // An empty group id is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => sources.GetPresentationSourcesAsync(""));
        }

        [Fact]
        public async Task TheFileLoggerWritesEachLineToItsFileInOrder()
        {
            var file = new FileInfo(Path.Combine(folder.FullName, "log", "input.log"));
            // The log subfolder is not created by the test, so the logger has to create it.
            var logger = new FileLoggingService(file, true);

            await logger.LogAsync("first");
            await logger.LogAsync("second");

            string[] lines = Array.Empty<string>();
            // The file is polled up to 50 times at 100 ms until both lines are there. Refresh
            // makes Exists look at the disk again.
            for (var i = 0; i < 50 && lines.Length < 2; i++)
            {
                await Task.Delay(100);
                file.Refresh();
                lines = file.Exists ? File.ReadAllLines(file.FullName) : lines;
            }

            Assert.Equal(2, lines.Length);
            // Each line ends with a space and its message, and lines keep the order of the calls.
            Assert.EndsWith(" first", lines[0]);
            Assert.EndsWith(" second", lines[1]);
        }
    }
}
