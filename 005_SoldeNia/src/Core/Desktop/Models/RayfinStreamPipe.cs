using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq.Expressions;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.Core.Desktop.Communicators;
using System.IO;
using System.IO.Pipes;

namespace SoldeNia.Core.Desktop.Models
{
    /// <summary>
    ///     object to start a gstreamer pipe stream for a Rayfin
    /// </summary>
    public class RayfinStreamPipe
    {
        #region HIGH

        /// <summary>
        ///     Standard quality, good for dense material
        /// </summary>
        public static readonly StreamQuality HighQuality = new StreamQuality(new Size(1920, 1080), 10000000);
        #endregion

        #region LOW

        /// <summary>
        ///     Low quality. Good for transmition thru very small pipes
        /// </summary>
        public static readonly StreamQuality LowQuality = new StreamQuality(new Size(640, 360), 1000000);
        #endregion

        #region MEDIUM

        /// <summary>
        ///     Medium quality, used to communicate through smal pipes.
        /// </summary>
        public static readonly StreamQuality MediumQuality = new StreamQuality(new Size(1280, 720), 5000000);
        #endregion

        #region VERYLOW

        /// <summary>
        ///     Very low quality, used to test the stream
        /// </summary>
        public static readonly StreamQuality VeryLowQuality = new StreamQuality(new Size(160, 90), 256000);
        /// <summary>
        /// Bytes copied from the feed to the pipe on each read.
        /// </summary>
        private static readonly int BufferSize = 512;
        private const string DefaultADBDirectory = "C:\\SoldeNia Rayfin Control\\SoldeNiaSoftwareUpdate\\adb.exe";
        #endregion

        #region AdbDir

        private readonly string AdbDir;

        #endregion

        #region source

        private readonly CancellationTokenSource source;

        #endregion

        #region streamquality

        private readonly StreamQuality streamQuality;

        #endregion

        #region target

        private readonly IPAddress target;

        #endregion

        #region basestream

        private FileStream baseStream;

        #endregion

        #region server

        private NamedPipeServerStream server;

        private Process feedProcess;

        #endregion

        #region token

        private CancellationToken token;

        #endregion

        #region writer

        private StreamWriter writer;

        #endregion

        /// <summary>
        ///     public constructor
        /// </summary>
        /// <param name="ip">The Ipaddress of the target id.</param>
        public RayfinStreamPipe(IPAddress ip) : this(ip, DefaultADBDirectory, 1280, 720, 5000000)
        {
            //Empty
        }

        /// <summary>
        ///     public constructor
        /// </summary>
        /// <param name="ip">The Ipaddress of the target device.</param>
        /// <param name="quality">The object that specifies piope quality.</param>
        public RayfinStreamPipe(IPAddress ip, StreamQuality quality) : this(ip, DefaultADBDirectory, quality.Resolution.Width, quality.Resolution.Height, quality.Bitrate)
        {
            //Empty
        }

        /// <summary>
        ///     public onstructor
        /// </summary>
        /// <param name="ip">The Inaddress of th etarget device.</param>
        /// <param name="quality">The object that defines te pipe quality.</param>
        /// <param name="AdbDirectory">The directopry to adb.</param>
        public RayfinStreamPipe(IPAddress ip, StreamQuality quality, string AdbDirectory) : this(ip, AdbDirectory,
            quality.Resolution.Width, quality.Resolution.Height, quality.Bitrate)
        {
            //Empty
        }

        /// <summary>
        ///     public constructor
        /// </summary>
        /// <param name="ip">The Ipaddress of the target device.</param>
        /// <param name="AdbDirectory">The adb directory. </param>
        /// <param name="width">The width of the screen.</param>
        /// <param name="height">The height of the screen.</param>
        /// <param name="bitrate">The bitrate of the screen.</param>
        public RayfinStreamPipe(IPAddress ip, string AdbDirectory = DefaultADBDirectory, int width = 1920, int height = 1080, int bitrate = 10000000)
        {
            // Relays a device's video feed into a named pipe. Setup runs on a background task, so
            // the constructor returns before the pipe exists, and callers should wait for
            // PipeReady.
            target = ip;
            // A new GUID makes every instance's pipe name unique, so several streams can run
            // together.
            PipeName = "SoldeNiaImaging_Rayfin_" + Guid.NewGuid().ToString();
            AdbDir = AdbDirectory;
            source = new CancellationTokenSource();
            token = source.Token;
            streamQuality = new StreamQuality(new Size(width, height), bitrate);
            Task.Run(() => { CreateStream(); });
        }

        /// <summary>
        ///     accesses the pipename
        /// </summary>
        public string PipeName { get; private set; }

        /// <summary>
        ///     The quality of the stream
        /// </summary>
        public StreamQuality StreamQuality => streamQuality;

        /// <summary>
        ///     Stops the stream
        /// </summary>
        public void StopStream()
        {
            // Cancelling ends the copy loop and closing the server breaks a blocked pipe write.
            // The feed process is stopped and released here.
            source?.Cancel();
            server?.Close();
            try
            {
                feedProcess?.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
            feedProcess?.Dispose();
        }

        private void ConfigurePipe()
        {
            // Allows one client instance. PipeReady is raised before the wait, so a player started
            // from the handler can connect while this thread blocks.
            server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
            PipeReady?.Invoke(this, EventArgs.Empty);
            // Blocks until a client connects. If the server is closed first, this call throws
            // instead of returning.
            try
            {
                server.WaitForConnection();
                writer = new StreamWriter(server) {AutoFlush = true};
            }
            catch (ObjectDisposedException e)
            {
                return;
            }
            catch (IOException)
            {
                return;
            }
        }

        private async void CreateStream()
        {
            // The one second delay runs before the feed is started. Since the method is async
            // void, an exception after the await is not returned to any caller.
            await Task.Delay(1000);
            // A stream stopped during the delay starts no feed, which StopStream could not end.
            if (token.IsCancellationRequested)
            {
                return;
            }

            StartFeed();
            // The feed is started before the pipe, so its output waits in the process buffer until
            // a client connects.
            ConfigurePipe();
            Stream();
        }

        private void StartFeed()
        {
            // Start ADB stream
            Process proc = new Process();
            feedProcess = proc;
            ADB.StartStream(proc, target, StreamQuality.Resolution.Width, StreamQuality.Resolution.Height,
                StreamQuality.Bitrate);
            // The cast gives null if the output stream is not a FileStream, and the copy loop then
            // fails on it.
            baseStream = proc.StandardOutput.BaseStream as FileStream;
        }

        private void Stream()
        {
            Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        byte[] bytes = new byte[BufferSize];
                        int bytesRead = 0;
                        // The inner loop ends only when the feed reaches end of stream. The relay
                        // then ends.
                        while ((bytesRead = baseStream.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            writer.BaseStream.Write(bytes, 0, bytesRead);
                        }
                        break;
                    }
                    catch (IOException ex)
                    {
                        // A broken pipe or closed stream ends the relay for good; no reconnection
                        // is tried.
                        break;
                    }
                    catch (ObjectDisposedException ex)
                    {
                        break;
                    }
                }
            }, token);
        }

        #region PipeReady

        /// <summary>
        ///     Notifies listeners when the pipe is created.
        /// </summary>
        public event EventHandler PipeReady;
        #endregion
    }
}
