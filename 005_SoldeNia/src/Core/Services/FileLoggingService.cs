using System;
using System.IO;
using System.Threading.Channels;
using System.Threading.Tasks;
using SoldeNia.WPF.Infrastructure.Logging;

namespace SoldeNia.Core.Services
{
    /// <summary>
    /// A logger of its own file: lines are queued and written one at a time, each with the time
    /// it was logged, so callers never wait on the disk.
    /// </summary>
    public class FileLoggingService : ILogger
    {
        private readonly FileInfo file;
        private readonly Channel<(string Line, FileInfo File)> lines = Channel.CreateUnbounded<(string, FileInfo)>();

        /// <summary>
        /// With autoStart false the lines are kept in the queue and never written.
        /// </summary>
        public FileLoggingService(FileInfo file, bool autoStart)
        {
            this.file = file;
            if (autoStart)
            {
                _ = Task.Run(WriteAsync);
            }
        }

        public Task LogAsync(string data) => LogAsync(data, file);

        public Task LogAsync(string data, FileInfo file)
        {
            lines.Writer.TryWrite(($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {data}", file));
            return Task.CompletedTask;
        }

        private async Task WriteAsync()
        {
            await foreach (var (line, target) in lines.Reader.ReadAllAsync())
            {
                try
                {
                    Directory.CreateDirectory(target.DirectoryName);
                    await File.AppendAllTextAsync(target.FullName, line + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
