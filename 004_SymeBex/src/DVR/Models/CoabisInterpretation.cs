/*
 * Serves a text command protocol over two UDP links. Each received datagram is parsed, and the
 * reply string is sent back on the same link. Parse splits a line into a command and up to two
 * arguments. It picks a reply dialect from whether the first word appears in the SOLDENIA command
 * list, then dispatches to recording control, still capture, saving and loading settings, or a
 * separate anomaly recorder. Most replies begin with the dialect header, and the dialects differ
 * in their key/value separator. AnomalyStatus holds the outcome of the last anomaly command.
 */
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Extensions;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using SoldeNia.WPF.Features.Recording;
using SymeBex.Helpers;

namespace SymeBex.DVR.Models
{
    public class CoabisInterpretation
    {
        /// <summary>
        /// These are the command and key names that Parse accepts. The switch statements below
        /// repeat them as string literals, so a rename must change both places.
        /// </summary>
        private const string store_path = "store_path";

        private const string recording_path = "recording_path";

        private const string store_prefix = "store_prefix";

        private const string recording_prefix = "recording_prefix";

        private const string status = "status";

        private const string update_status = "update_status";

        private const string start_recording = "start_recording";

        private const string record = "record";

        private const string stop_recording = "stop_recording";

        private const string stop = "stop";

        private const string save = "save";

        private const string set = "set";

        private const string load = "load";

        private const string get = "get";

        private const string still = "still";

        private const string take_still = "take_still";

        private const string clipstart = "clipstart";

        private const string clipstop = "clipstop";

        private const string clipstatus = "clipstatus";

        private const string anom = "anom";

        private const string a = "a";

        private const string open = "open";

        private const string close = "close";

        /// <summary>
        /// The main recorder, driven by the start, stop, status and path commands.
        /// </summary>
        private readonly DravaFen.Features.Recording.SoldeNiaRecorder recordingClass;

        /// <summary>
        /// A separate recorder for anomaly clips. Its filename prefix is set together with the main
        /// recorder's prefix on save.
        /// </summary>
        private readonly DravaFen.Features.Recording.SoldeNiaRecorder anomRecording;

        private readonly DravaFen.Features.Stills.PictureTakingVM framegrabClass;

        /// <summary>
        /// A first word in this list selects the SOLDENIA header and the "=&gt;" separator. Any
        /// other word, including aliases such as record or status, gets the CINSP header and "=".
        /// The match is case-sensitive.
        /// </summary>
        private readonly List<string> soldeNiaCommands = new List<string> { update_status, start_recording, stop_recording, take_still, save, load, save };

        /// <summary>
        /// Null until an anomaly command runs; after that it is "Recording", "Error" or "Stopped".
        /// </summary>
        public string AnomalyStatus { get; private set; }

        public CoabisInterpretation(DravaFen.Features.Recording.SoldeNiaRecorder recordingClass, DravaFen.Features.Recording.SoldeNiaRecorder anomRecording, DravaFen.Features.Stills.PictureTakingVM framegrabClass, SubCUDP udp1, SubCUDP udp2)
        {
            this.recordingClass = recordingClass;
            this.anomRecording = anomRecording;
            this.framegrabClass = framegrabClass;
            // Connection attempts are started but not awaited, so the handlers below are attached
            // while a link may still be connecting.
            if (!udp1.IsConnected)
            {
                udp1.ConnectAsync();
            }

            if (!udp2.IsConnected)
            {
                udp2.ConnectAsync();
            }

            // Each link answers the commands it received, so a reply goes back over the link its
            // command arrived on.
            udp1.DataReceived += async delegate (object? s, string e)
            {
                await udp1.SendAsync(await Parse(e));
            };
            udp2.DataReceived += async delegate (object? s, string e)
            {
                await udp2.SendAsync(await Parse(e));
            };
        }

        /// <summary>
        /// Both aliases report under the canonical key names. For example, "get store_path" with a
        /// directory set replies "CINSP: recording_path=" followed by the full path. Unknown keys
        /// get "Invalid load command".
        /// </summary>
        public string Get(string args0, bool isSoldeNia)
        {
            switch (args0)
            {
                case "store_path":
                case "recording_path":
                    if (recordingClass.Directory != null)
                    {
                        return GetReturnHeader(isSoldeNia) + ": " + "recording_path" + GetEqualsChar(isSoldeNia) + recordingClass.Directory.FullName;
                    }

                    return GetReturnHeader(isSoldeNia) + ": recording_path is not set";
                case "store_prefix":
                case "recording_prefix":
                    return GetReturnHeader(isSoldeNia) + ": " + "recording_prefix" + GetEqualsChar(isSoldeNia) + recordingClass.FilenameTemplate;
                default:
                    return GetReturnHeader(isSoldeNia) + ": Invalid load command";
            }
        }

        /// <summary>
        /// Returns fixed text; it does not read AnomalyStatus or the recorder state.
        /// </summary>
        private static string GetAnomalyStatus(bool isSoldeNia)
        {
            return GetReturnHeader(isSoldeNia) + ": Recording Anomaly ";
        }

        /// <summary>
        /// Matches the drive by exact root name as returned by Path.GetPathRoot, such as "D:\".
        /// Unknown or invalid drives give 0.
        /// </summary>
        private static decimal GetDriveSpacePercentage(string drive)
        {
            DriveInfo? driveInfo = DriveInfo.GetDrives().FirstOrDefault((DriveInfo d) => d.Name == drive);
            if (driveInfo != null && Drives.IsValidDrive(driveInfo))
            {
                return GetDriveSpacePercentage(new DriveInfo(drive));
            }

            return decimal.Zero;
        }

        private static decimal GetDriveSpacePercentage(DriveInfo drive)
        {
            // Free space as a whole-number percentage, rounded with decimal's default to-even
            // rule. For example, 40 GB free of 128 GB is 31.25, reported as 31.
            return Math.Round((decimal)drive.TotalFreeSpace / drive.TotalSize * 100, 0);
        }

        private static string GetReturnHeader(bool isSoldeNia)
        {
            if (!isSoldeNia)
            {
                return "CINSP";
            }

            return "SOLDENIA";
        }

        private string GetEqualsChar(bool isSoldeNia)
        {
            if (!isSoldeNia)
            {
                return "=";
            }

            return "=>";
        }

        private async Task<string> Parse(string input)
        {
            // The dialect comes from the first word of the raw text, before nul stripping and
            // lowercasing. "Update_status" therefore gets the CINSP dialect, although the
            // lowercased command still runs.
            string commandAttempt = input.Contains(' ') ? input.Substring(0, input.IndexOf(' ')).Trim() : input;
            bool isSoldeNia = soldeNiaCommands.Contains(commandAttempt);
            // Nul padding is removed everywhere and trailing whitespace is trimmed. An empty
            // result, or one that ContainsBadChars rejects, is refused.
            input = input.Replace("\0", string.Empty).TrimEnd();
            if (string.IsNullOrEmpty(input) || Strings.ContainsBadChars(input))
            {
                return GetReturnHeader(isSoldeNia) + ": Command contained invalid characters";
            }

            // The first word is the command and the rest is args0. For every command except still
            // and take_still, args0 is split again at its next space, so a still path may contain
            // spaces. For example, "save recording_path D:\My Clips" gives args0 "recording_path"
            // and args1 "D:\My Clips".
            int firstSpace = input.IndexOf(' ');
            string command;
            string args0 = string.Empty;
            string args1 = string.Empty;
            if (firstSpace >= 0)
            {
                command = input.Substring(0, firstSpace);
                args0 = input.Substring(firstSpace).TrimStart(' ');
                firstSpace = args0.IndexOf(' ');
                if (command != "still" && command != "take_still" && firstSpace >= 0)
                {
                    string args1Temp = args0;
                    args0 = args0.Substring(0, firstSpace);
                    args1 = args1Temp.Substring(firstSpace).TrimStart(' ');
                }
            }
            else
            {
                command = input;
            }

            command = command.ToLower();
            // A line that is only an IP address is not in soldeNiaCommands, so it always becomes a
            // CINSP status query.
            if (IPAddress.TryParse(input, out _))
            {
                command = (isSoldeNia ? update_status : status);
            }

            switch (command)
            {
                case "?":
                    // The help text is the one reply sent without a dialect header.
                    return "update_status\nstart_recording\nstop_recording\ntake_still\ntake_still \"path\"\n\nsave\nrecording_path \"path\"\nrecording_prefix \"prefix\"\n\nload\nrecording_path\nrecording_prefix\n\nanom\nupdate_status\nstart_recording \"path\"\nstop_recording";
                case "status":
                case "update_status":
                    {
                        // State is 2 while recording and 1 otherwise. Store stays 1 when no
                        // directory is set; otherwise it is the free-space percentage of the
                        // recording drive.
                        string state = ((recordingClass.RecordingState == RecordingStates.Recording) ? "2" : "1");
                        decimal storeFreeSpace = decimal.One;
                        if (recordingClass.Directory != null)
                        {
                            storeFreeSpace = GetDriveSpacePercentage(Path.GetPathRoot(recordingClass.Directory.FullName));
                        }

                        // For example, SOLDENIA gives "SOLDENIA: STATUS state=>2 store=>31" and
                        // CINSP gives "CINSP: STATUS state=2 store=31".
                        return isSoldeNia ? $"{GetReturnHeader(isSoldeNia)}: STATUS state=>{state} store=>{storeFreeSpace}" : (GetReturnHeader(isSoldeNia) + ":" + (((GetReturnHeader(isSoldeNia) == "CINSP") ? " STATUS" : string.Empty) + " state" + GetEqualsChar(isSoldeNia) + state) + " store" + GetEqualsChar(isSoldeNia) + storeFreeSpace);
                    }
                case "record":
                case "start_recording":
                    // A directory must be set first. A start that returns without reaching the
                    // Recording state is reported as Fail.
                    if (recordingClass.Directory != null)
                    {
                        if (recordingClass.RecordingState == RecordingStates.Recording)
                        {
                            return GetReturnHeader(isSoldeNia) + ": Recording FAIL. Already recording";
                        }

                        await recordingClass.StartAsync();
                        return GetReturnHeader(isSoldeNia) + ((recordingClass.RecordingState == RecordingStates.Recording) ? ": Recording OK" : ": Recording Fail");
                    }

                    return GetReturnHeader(isSoldeNia) + ": Recording FAIL. Please set valid directory";
                case "stop":
                case "stop_recording":
                    // Reported OK without checking the state after stopping.
                    await recordingClass.StopAsync();
                    return GetReturnHeader(isSoldeNia) + ": Stop Recording OK";
                case "still":
                case "take_still":
                    {
                        string returnPrefix = GetReturnHeader(isSoldeNia);
                        FileInfo? fileInfo = null;
                        // A non-blank argument is the target file path. Any exception from taking
                        // the picture becomes a FAIL reply instead of propagating.
                        if (!string.IsNullOrWhiteSpace(args0))
                        {
                            fileInfo = new FileInfo(args0);
                        }

                        bool stillTaken;
                        if (fileInfo == null)
                        {
                            try
                            {
                                await framegrabClass.TakePictureAsync();
                                stillTaken = true;
                            }
                            catch
                            {
                                stillTaken = false;
                            }
                        }
                        else
                        {
                            try
                            {
                                await framegrabClass.TakePictureAsync(args0);
                                stillTaken = true;
                            }
                            catch
                            {
                                stillTaken = false;
                            }
                        }

                        return returnPrefix + (stillTaken ? ": Take Still OK" : ": Take Still FAIL");
                    }
                case "save":
                case "set":
                    // save and set need both a key and a value. A missing value breaks out to the
                    // "not recognized" reply at the end.
                    if (!(args1 != string.Empty))
                    {
                        break;
                    }

                    switch (args0)
                    {
                        case "store_path":
                        case "recording_path":
                            // If Directory is still null after SetDirectory, the inner break falls
                            // through to the "save ... FAIL" reply below.
                            recordingClass.SetDirectory(new DirectoryInfo(args1));
                            if (recordingClass.Directory != null)
                            {
                                return GetReturnHeader(isSoldeNia) + ": " + args0 + GetEqualsChar(isSoldeNia) + recordingClass.Directory.FullName + " OK";
                            }

                            break;
                        case "store_prefix":
                        case "recording_prefix":
                            recordingClass.SetPrefix(args1);
                            // The prefix is applied to both recorders. The reply always names the
                            // canonical key, whichever alias was sent.
                            anomRecording.SetPrefix(args1);
                            return GetReturnHeader(isSoldeNia) + ": save " + "recording_prefix" + GetEqualsChar(isSoldeNia) + recordingClass.FilenameTemplate;
                        default:
                            // Unknown keys are echoed back with "=" whatever the dialect.
                            return GetReturnHeader(isSoldeNia) + ": " + args0 + "=" + args1 + " is invalid";
                    }

                    return GetReturnHeader(isSoldeNia) + ": save " + args0 + "FAIL";
                case "load":
                case "get":
                    return Get(args0, isSoldeNia);
                case "clipstart":
                    return await RecordAnomaly(args0, isSoldeNia);
                case "clipstop":
                    return await StopAnomaly(isSoldeNia);
                case "clipstatus":
                    return GetAnomalyStatus(isSoldeNia);
                case "anom":
                case "a":
                    {
                        // Anything other than tfileraw or the record, stop and status aliases
                        // breaks out to the "not recognized" reply.
                        switch (args0)
                        {
                            case "tfileraw":
                                {
                                    // args1 holds everything after tfileraw. For example, "a
                                    // tfileraw open extn=mp4 D:\clip.mp4" splits into open,
                                    // extn=mp4 and the path, and the last token becomes the file
                                    // to record.
                                    string[] args = args1.Split(' ');
                                    if (args.Count() == 0)
                                    {
                                        return GetReturnHeader(isSoldeNia) + ": Invalid command";
                                    }

                                    if (args.Length > 1)
                                    {
                                        // With more than one token, the second token must contain
                                        // extn=, or the command is rejected.
                                        Match match = Regex.Match(args[1], "extn=(.*)");
                                        if (!match.Success)
                                        {
                                            return GetReturnHeader(isSoldeNia) + ": Invalid command";
                                        }

                                        _ = match.Groups[1].Value;
                                        args1 = args[args.Length - 1];
                                    }

                                    switch (args[0])
                                    {
                                        case "open":
                                            return await RecordAnomaly(args1, isSoldeNia);
                                        case "close":
                                            return await StopAnomaly(isSoldeNia);
                                        default:
                                            return GetAnomalyStatus(isSoldeNia);
                                    }
                                }
                            case "record":
                            case "start_recording":
                                return await RecordAnomaly(args1, isSoldeNia);
                            case "stop":
                            case "stop_recording":
                                return await StopAnomaly(isSoldeNia);
                            case "status":
                            case "update_status":
                                return GetAnomalyStatus(isSoldeNia);
                        }

                        break;
                    }
            }

            return GetReturnHeader(isSoldeNia) + ": " + "Command" + GetEqualsChar(isSoldeNia) + " " + input + " not necognized";
        }

        [Obsolete]
        private async Task<string> RecordAnomaly(string args1, bool isSoldeNia)
        {
            // Escaped and plain double quotes are stripped, so a quoted path arrives bare.
            // Exceptions while applying the path are swallowed. For example, a bare "clip.mp4" has
            // an empty directory name, so DirectoryInfo throws and the anomaly recorder keeps its
            // previous directory with the new filename.
            args1 = args1.Replace("\\\"", string.Empty).Replace("\"", string.Empty);
            
            try
            {
                Path.GetFileNameWithoutExtension(args1);
                anomRecording.SetFilename(args1);
                Path.GetExtension(args1);
                string? directory = Path.GetDirectoryName(args1);
                anomRecording.SetDirectory(new DirectoryInfo(directory));
            }
            catch
            {
            }

            await anomRecording.StartAsync();
            // Success is judged by the recorder state after StartAsync, and AnomalyStatus mirrors
            // that outcome.
            if (anomRecording.RecordingState == RecordingStates.Recording)
            {
                AnomalyStatus = "Recording";
                return GetReturnHeader(isSoldeNia) + ": Recording Anomaly OK";
            }

            AnomalyStatus = "Error";
            return GetReturnHeader(isSoldeNia) + ": Recording Anomaly FAIL";
        }

        private async Task<string> StopAnomaly(bool isSoldeNia)
        {
            // Stop always replies OK and sets AnomalyStatus to "Stopped".
            await anomRecording.StopAsync();
            AnomalyStatus = "Stopped";
            return GetReturnHeader(isSoldeNia) + ": Stop Recording Anomaly OK";
        }
    }
}
