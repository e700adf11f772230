using System.Globalization;
using System.IO;
using SoldeNia.WPF.Shared.Notifications;
using SoldeNia.WPF.Shared.TimeSource;

namespace SoldeNia.WPF.Features.DataLogging
{
    /// <summary>
    /// Writes every data text the notifier relays to a CSV file, one "time,data" line each, while
    /// logging. DataLogged gives each file logging starts on.
    /// </summary>
    public class DataLoggingService
    {
        private readonly object sync = new();
        private readonly ITimeSourceService timeSourceService;
        private StreamWriter? writer;

        public DataLoggingService(INotifier notifier, ITimeSourceService timeSourceService)
        {
            this.timeSourceService = timeSourceService;
            notifier.Notify += Notifier_Notify;
        }

        public event EventHandler<FileInfo>? DataLogged;

        public bool IsLogging => writer is not null;

        /// <summary>
        /// Logs to the file from now on, after the lines already in it; a file being logged to
        /// before is closed.
        /// </summary>
        public void StartLogging(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            lock (sync)
            {
                writer?.Dispose();
                var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                writer = new StreamWriter(path, true) { AutoFlush = true };
            }

            DataLogged?.Invoke(this, new FileInfo(path));
        }

        public void StopLogging()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        private void Notifier_Notify(object? sender, NotifyEventArgs e)
        {
            if (e.MessageType != MessageTypes.Data)
            {
                return;
            }

            lock (sync)
            {
                writer?.WriteLine($"{timeSourceService.Now().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)},{e.Message}");
            }
        }
    }
}
