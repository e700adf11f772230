using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Logging
{
    /// <summary>
    /// The program's logger: appends each line to a text file, by default log.csv in the log
    /// folder beside the working directory. One line is written at a time.
    /// </summary>
    public class SoldeNiaLogger : ILogger
    {
        private readonly SemaphoreSlim gate = new(1, 1);

        public static SoldeNiaLogger Instance { get; } = new SoldeNiaLogger();

        public FileInfo DefaultFile { get; set; } = new FileInfo(Path.Combine("log", "log.csv"));

        public Task LogAsync(string data) => LogAsync(data, DefaultFile);

        public async Task LogAsync(string data, FileInfo file)
        {
            await gate.WaitAsync();
            try
            {
                Directory.CreateDirectory(file.DirectoryName);
                await File.AppendAllTextAsync(file.FullName, data + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Appends the line to the named file in the folder and waits until it is written.
        /// </summary>
        public void Write(string data, string fileName, string folder) =>
            LogAsync(data, new FileInfo(Path.Combine(folder, fileName))).Wait();
    }
}
