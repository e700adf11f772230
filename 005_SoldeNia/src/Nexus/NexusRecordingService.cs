using SoldeNia.Nexus.Services;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SoldeNia.Nexus
{
    /// <summary>
    /// Carries the survey program's recording requests to the channel's recorder and keeps the
    /// survey time it reports, so it can serve as the channel's time source.
    /// </summary>
    public class NexusRecordingService : INexusTimeSource
    {
        private readonly object sync = new object();
        private readonly Stopwatch sinceSurveyTime = new Stopwatch();
        private DateTimeOffset surveyTime;

        public NexusRecordingService(INexusRecorder recorder)
        {
            Recorder = recorder;
        }

        public bool HasTime
        {
            get
            {
                lock (sync)
                {
                    return sinceSurveyTime.IsRunning;
                }
            }
        }

        public bool IsRecording => Recorder.IsRecording;

        public INexusRecorder Recorder { get; }

        /// <summary>
        /// The survey time last reported plus the time passed since; the system time until a
        /// survey time has been reported.
        /// </summary>
        public DateTimeOffset Now()
        {
            lock (sync)
            {
                return sinceSurveyTime.IsRunning ? surveyTime + sinceSurveyTime.Elapsed : DateTimeOffset.Now;
            }
        }

        public void SetTime(DateTimeOffset time)
        {
            lock (sync)
            {
                surveyTime = time;
                sinceSurveyTime.Restart();
            }
        }

        public void Split(string name) => Recorder.Split(name);

        /// <summary>
        /// Starts recording, to the file name given when there is one. Returns the path written to.
        /// </summary>
        public async Task<string> StartAsync(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                await Recorder.StartAsync();
            }
            else
            {
                await Recorder.StartAsync(filename);
            }

            return Recorder.Path;
        }

        public Task StopAsync() => Recorder.StopAsync();

        public override string ToString() => "Nexus Time Source";
    }
}
