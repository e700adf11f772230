using System.IO;
using DravaFen.Features.Recording;

namespace SoldeNia.WPF.Features.DataLogging
{
    /// <summary>
    /// Logs the data to a file of its own in the log folder for each recording: logging starts when
    /// the recorder starts recording and stops when it stops.
    /// </summary>
    public class DataLogger
    {
        private const string logAppPath = "./log";
        private readonly DataLoggingService dataLoggingService;
        private readonly Func<string> logDirectory;

        public DataLogger(IRecorder recorder, Func<string> logDirectory, DataLoggingService dataLoggingService)
        {
            this.logDirectory = logDirectory;
            this.dataLoggingService = dataLoggingService;
            recorder.IsRecordingChanged += Recorder_IsRecordingChanged;
        }

        private void Recorder_IsRecordingChanged(object? sender, bool isRecording)
        {
            if (!isRecording)
            {
                dataLoggingService.StopLogging();
                return;
            }

            // Example: a recording started at 14:05:09 on 3 May 2025 logs to "20250503_140509.csv",
            // in the program's own log folder (logAppPath) while no folder has been chosen.
            dataLoggingService.StartLogging(Path.Combine(logDirectory() ?? logAppPath, $"{DateTime.Now:yyyyMMdd_HHmmss}.csv"));
        }
    }
}
