using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SoldeNia.WPF.Shared.Helpers
{
    /// <summary>
    /// Finds, ends and starts processes of the operating system.
    /// </summary>
    public static class SystemCommandHelper
    {
        /// <summary>
        /// Ends every process with the given name; the current process only with
        /// <paramref name="includeCurrent"/>.
        /// </summary>
        public static void KillAllProcesses(string name, bool includeCurrent = false)
        {
            var current = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName(name).Where(p => includeCurrent || p.Id != current))
            {
                process.Kill();
            }
        }

        public static bool IsProcessRunning(string name, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Process.GetProcesses().Any(p => string.Equals(p.ProcessName, name, comparison));
        }

        /// <summary>
        /// Opens the address in the user's default web browser.
        /// </summary>
        public static void OpenUrlInBrowser(string url) => OpenWithDefaultProgram(url);

        /// <summary>
        /// Opens a file, a folder or an address with the program the system has for it.
        /// </summary>
        public static void OpenWithDefaultProgram(string path)
        {
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        public static void OpenWithDefaultProgram(FileSystemInfo file) => OpenWithDefaultProgram(file.FullName);

        /// <summary>
        /// Starts a program without a window and does not wait for it.
        /// </summary>
        public static void RunProcessHidden(string fileName, string arguments)
        {
            using var process = Process.Start(HiddenStartInfo(fileName, arguments, false));
        }

        /// <summary>
        /// Runs a program without a window until it ends; returns its exit code, with what it
        /// wrote to its output and error streams in <paramref name="output"/>.
        /// </summary>
        public static int RunProcessHiddenAndWait(string fileName, string arguments, out string output)
        {
            using var process = new Process { StartInfo = HiddenStartInfo(fileName, arguments, true) };
            var text = new System.Text.StringBuilder();
            var sync = new object();
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sync) text.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sync) text.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            lock (sync)
            {
                output = text.ToString();
            }
            return process.ExitCode;
        }

        /// <summary>
        /// When the assembly was built, in <paramref name="target"/> time (local time when null):
        /// the time stamp of its PE file header, or, when that holds no time (deterministic builds
        /// write a hash there), the time the file was last written.
        /// </summary>
        public static DateTime GetLinkerTime(Assembly assembly, TimeZoneInfo target)
        {
            const int peHeaderOffset = 60;
            const int linkerTimestampOffset = 8;

            var buffer = new byte[2048];
            int read;
            using (var stream = new FileStream(assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            }

            var linkTimeUtc = File.GetLastWriteTimeUtc(assembly.Location);
            var header = read >= peHeaderOffset + 4 ? BitConverter.ToInt32(buffer, peHeaderOffset) : -1;
            if (header > 0 && header + linkerTimestampOffset + 4 <= read)
            {
                var stamp = DateTime.UnixEpoch.AddSeconds((uint)BitConverter.ToInt32(buffer, header + linkerTimestampOffset));
                if (stamp.Year >= 2000 && stamp <= DateTime.UtcNow)
                {
                    linkTimeUtc = stamp;
                }
            }
            return TimeZoneInfo.ConvertTimeFromUtc(linkTimeUtc, target ?? TimeZoneInfo.Local);
        }

        private static ProcessStartInfo HiddenStartInfo(string fileName, string arguments, bool redirect) => new(fileName.Trim('"'), arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
        };
    }
}
