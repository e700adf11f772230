using System.Diagnostics;
using System.Net;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// Runs the Android Debug Bridge (adb, an outside program on the PATH) against a camera
    /// reached over the network on adb's port 5555.
    /// </summary>
    public static class ADB
    {
        /// <summary>
        /// Starts the camera's screen recorder as raw H.264 on the process's standard output.
        /// </summary>
        public static void StartStream(Process proc, IPAddress target, int width, int height, int bitrate)
        {
            Run($"connect {target}:5555");
            proc.StartInfo = new ProcessStartInfo("adb",
                $"-s {target}:5555 exec-out screenrecord --output-format=h264 --size {width}x{height} --bit-rate {bitrate} -")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            proc.Start();
        }

        /// <summary>
        /// Connects to the camera and runs the command in its shell, waiting until it ends.
        /// </summary>
        public static void Shell(string command, IPAddress ip)
        {
            Run($"connect {ip}:5555");
            Run($"-s {ip}:5555 shell \"{command.Replace("\"", "\\\"")}\"");
        }

        private static void Run(string arguments)
        {
            using var proc = Process.Start(new ProcessStartInfo("adb", arguments) { UseShellExecute = false, CreateNoWindow = true });
            proc.WaitForExit();
        }
    }
}
