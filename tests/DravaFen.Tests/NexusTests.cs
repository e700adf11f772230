using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DravaFen.Features.Nexus;
using MLCHARGENLib;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.Nexus;
using SoldeNia.Nexus.Services;
using Xunit;

namespace DravaFen.Tests
{
    public class NexusTests
    {
        private sealed class FakeRecorder : INexusRecorder
        {
            public string Started;
            public int Stops;
            public bool IsRecording { get; private set; }
            public string Path { get; private set; } = string.Empty;
            public void Split(string name) { }
            public Task StartAsync() => StartAsync("default");
            public Task StartAsync(string filename)
            {
                Started = filename;
                Path = System.IO.Path.Combine("rec", filename + ".mp4");
                IsRecording = true;
                return Task.CompletedTask;
            }
            public Task StopAsync()
            {
                Stops++;
                IsRecording = false;
                return Task.CompletedTask;
            }
        }

        private sealed class FakePreview : INexusPreview
        {
            public bool IsStarted => true;
            public Task<bool> TakeFramegrabAsync(string path)
            {
                File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
                return Task.FromResult(true);
            }
        }

        private static (NexusTCPServer server, NexusRecordingService recording, FakeRecorder recorder) StartServer()
        {
            var recorder = new FakeRecorder();
            var recording = new NexusRecordingService(recorder);
            var server = new NexusTCPServer(IPAddress.Loopback, 0);
            var preview = new FakePreview();
            _ = new NexusService(preview, recording, server, new NexusOverlayer(preview, new CoMLCharGenClass()), "1.2.3");
            server.Start();
            return (server, recording, recorder);
        }

        /// <summary>
        /// A survey program's connection: one line a request, one line an answer.
        /// </summary>
        private sealed class SurveyClient : IDisposable
        {
            private readonly TcpClient client = new();
            private StreamReader reader;
            private StreamWriter writer;

            public static async Task<SurveyClient> ConnectAsync(NexusTCPServer server)
            {
                var survey = new SurveyClient();
                await survey.client.ConnectAsync(IPAddress.Loopback, server.Port);
                var stream = survey.client.GetStream();
                survey.reader = new StreamReader(stream, Encoding.ASCII);
                survey.writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                return survey;
            }

            public async Task<string> AskAsync(string request)
            {
                await writer.WriteLineAsync(request);
                var line = reader.ReadLineAsync();
                Assert.True(await Task.WhenAny(line, Task.Delay(5000)) == line, "no answer from the Nexus server");
                return await line;
            }

            public void Dispose() => client.Dispose();
        }

        [Fact]
        public async Task ClientRequestsReachTheRecorder()
        {
            var (server, _, recorder) = StartServer();
            using (server)
            using (var client = await SurveyClient.ConnectAsync(server))
            {

                Assert.Equal("OK,VERSION,1.2.3", await client.AskAsync("VERSION"));
                Assert.Equal($"OK,START,{Path.Combine("rec", "line42.mp4")}", await client.AskAsync("START,line42"));
                Assert.Equal("line42", recorder.Started);
                Assert.Equal("OK,STATUS,RECORDING", await client.AskAsync("status"));
                Assert.Equal("OK,STOP", await client.AskAsync("STOP"));
                Assert.Equal(1, recorder.Stops);
                Assert.Equal("OK,STATUS,STOPPED", await client.AskAsync("STATUS"));
            }
        }

        [Fact]
        public async Task SurveyTimeBecomesTheTimeSourceAndBadTimeIsRefused()
        {
            var (server, recording, _) = StartServer();
            using (server)
            using (var client = await SurveyClient.ConnectAsync(server))
            {

                Assert.StartsWith("ERROR,TIME", await client.AskAsync("TIME,not a time"));
                Assert.False(recording.HasTime);

                Assert.Equal("OK,TIME", await client.AskAsync("TIME,2020-01-02T03:04:05Z"));
                Assert.True(recording.HasTime);
                var now = recording.Now();
                Assert.InRange(now, new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero), new DateTimeOffset(2020, 1, 2, 3, 5, 5, TimeSpan.Zero));

                Assert.Equal("ERROR,JUMP,unknown command", await client.AskAsync("JUMP,1"));
                Assert.Equal("ERROR,OVERLAY,expected OVERLAY,line,text", await client.AskAsync("OVERLAY,x"));
            }
        }

        [Fact]
        public async Task StillIsSavedWhereTheSurveyProgramAsks()
        {
            var (server, _, _) = StartServer();
            string dir = Path.Combine(Path.GetTempPath(), "nexus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (server)
                using (var client = await SurveyClient.ConnectAsync(server))
                {
                    string file = Path.Combine(dir, "still.png");
                    Assert.Equal("OK,STILL", await client.AskAsync("STILL," + file));
                    Assert.True(File.Exists(file));
                    Assert.Equal("OK,OVERLAY", await client.AskAsync("OVERLAY,2,KP 12.345"));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private sealed class DirectDispatcher : IDispatcher
        {
            public T Invoke<T>(Func<T> func) => func();

            public void Invoke(Action action) => action();
        }

        [Fact]
        public async Task SurveyTimeBecomesTheProgramsTimeWhenTheSurveyProgramSendsIt()
        {
            // As ViewModelLocator joins them: the recording service's time in the Nexus composite,
            // that composite among the program's time sources, the selection service on the servers.
            var (server, recording, _) = StartServer();
            var nexusTime = new CompositeNexusTimeSource();
            nexusTime.Add(recording);
            var pcTime = new PCTimeSource();
            var programTime = new CompositeTimeSource(pcTime, nexusTime);
            _ = new NexusTimeSourceSelectionService(programTime, new[] { server }, new DirectDispatcher());
            using (server)
            using (var client = await SurveyClient.ConnectAsync(server))
            {
                Assert.Equal("OK,STATUS,STOPPED", await client.AskAsync("STATUS"));
                Assert.Same(pcTime, programTime.Selected);

                Assert.Equal("OK,TIME", await client.AskAsync("TIME,2020-01-02T03:04:05Z"));
                Assert.Same(nexusTime, programTime.Selected);
                Assert.InRange(programTime.Now(), new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero), new DateTimeOffset(2020, 1, 2, 3, 5, 5, TimeSpan.Zero));
            }
        }
    }
}
