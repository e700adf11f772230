using System;
using System.Globalization;
using System.Threading.Tasks;

namespace SoldeNia.Nexus
{
    /// <summary>
    /// Answers the requests a Nexus survey program sends to the channel's server. A request is
    /// one line, a command and its arguments separated by commas; the answer is one line,
    /// "OK,COMMAND[,value]" or "ERROR,COMMAND,reason".
    /// <list type="bullet">
    /// <item>VERSION: the program version.</item>
    /// <item>TIME,2024-05-01T10:00:00Z: the survey time (ISO 8601), used as the time source.</item>
    /// <item>START[,filename]: starts recording; answers the file path.</item>
    /// <item>STOP: stops recording.</item>
    /// <item>SPLIT[,name]: starts a new file.</item>
    /// <item>STATUS: RECORDING or STOPPED.</item>
    /// <item>OVERLAY,line,text: writes a text line on the video; CLEAROVERLAY removes them.</item>
    /// <item>STILL,path: saves a still of the preview to the path.</item>
    /// </list>
    /// </summary>
    public class NexusService
    {
        private readonly NexusOverlayer overlayer;
        private readonly INexusPreview preview;
        private readonly NexusRecordingService recordingService;
        private readonly string version;

        public NexusService(INexusPreview preview, NexusRecordingService recordingService, NexusTCPServer server, NexusOverlayer overlayer, string version)
        {
            this.preview = preview;
            this.recordingService = recordingService;
            this.overlayer = overlayer;
            this.version = version;
            Server = server;
            server.RequestHandler = HandleRequestAsync;
        }

        public NexusTCPServer Server { get; }

        public async Task<string> HandleRequestAsync(string request)
        {
            string[] parts = (request ?? string.Empty).Trim().Split(',', 2);
            string command = parts[0].Trim().ToUpperInvariant();
            string argument = parts.Length > 1 ? parts[1] : string.Empty;

            try
            {
                switch (command)
                {
                    case "VERSION":
                        return $"OK,VERSION,{version}";

                    case "TIME":
                        if (!DateTimeOffset.TryParse(argument.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
                        {
                            return $"ERROR,TIME,invalid time '{argument}'";
                        }

                        recordingService.SetTime(time);
                        return "OK,TIME";

                    case "START":
                        return $"OK,START,{await recordingService.StartAsync(argument.Trim())}";

                    case "STOP":
                        await recordingService.StopAsync();
                        return "OK,STOP";

                    case "SPLIT":
                        recordingService.Split(argument.Trim());
                        return "OK,SPLIT";

                    case "STATUS":
                        return recordingService.IsRecording ? "OK,STATUS,RECORDING" : "OK,STATUS,STOPPED";

                    case "OVERLAY":
                        string[] overlay = argument.Split(',', 2);
                        if (overlay.Length < 2 || !int.TryParse(overlay[0].Trim(), out int line))
                        {
                            return "ERROR,OVERLAY,expected OVERLAY,line,text";
                        }

                        overlayer.OverlayText(line, overlay[1]);
                        return "OK,OVERLAY";

                    case "CLEAROVERLAY":
                        overlayer.ClearOverlays();
                        return "OK,CLEAROVERLAY";

                    case "STILL":
                        if (string.IsNullOrWhiteSpace(argument))
                        {
                            return "ERROR,STILL,expected STILL,path";
                        }

                        return await preview.TakeFramegrabAsync(argument.Trim()) ? "OK,STILL" : "ERROR,STILL,no still taken";

                    default:
                        return $"ERROR,{command},unknown command";
                }
            }
            catch (Exception ex)
            {
                return $"ERROR,{command},{ex.Message.Replace('\r', ' ').Replace('\n', ' ')}";
            }
        }
    }
}
