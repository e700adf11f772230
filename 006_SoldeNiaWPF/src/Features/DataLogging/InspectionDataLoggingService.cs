using DravaFen.Features.Recording;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Features.DataLogging
{
    /// <summary>
    /// Stores every data text the relay receives in the open project while the recorder records,
    /// so reports can show the data of each moment.
    /// </summary>
    public class InspectionDataLoggingService
    {
        private readonly IProjectContext projectContext;
        private readonly IRecorder recorder;
        private readonly ITimeSourceService timeSourceService;

        public InspectionDataLoggingService(IRecorder recorder, IProjectContext projectContext, DataRelayService dataRelayService, ITimeSourceService timeSourceService)
        {
            this.recorder = recorder;
            this.projectContext = projectContext;
            this.timeSourceService = timeSourceService;
            dataRelayService.DataReceived += DataRelayService_DataReceived;
        }

        /// <summary>
        /// Async void because it is an event handler; a failed write is not seen by the relay.
        /// </summary>
        private async void DataRelayService_DataReceived(object? sender, string e)
        {
            if (!recorder.IsRecording || !projectContext.IsLoaded || string.IsNullOrEmpty(e))
            {
                return;
            }

            await projectContext.DataLogs.AddAsync(new DataLog(timeSourceService.Now(), e));
        }
    }
}
