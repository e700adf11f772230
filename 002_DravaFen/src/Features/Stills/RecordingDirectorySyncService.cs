/*
 * Keeps still-picture paths and optional data-log paths in step with the video recorder. When the
 * recorder reports a parsed recording path, stills are redirected to that recording's folder. A
 * matching .csv log path is also built, and logging restarts there if it is running. When
 * recording starts, logging starts at that path. When recording goes idle, the picture template
 * set by PicturePathVM is restored and logging stops. Setting IsListening to false makes both
 * handlers do nothing.
 */
using GalaSoft.MvvmLight;
using System.IO;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Recording;
using DravaFen.Services;

using RecordingStates = SoldeNia.WPF.Features.Recording.RecordingStates;

namespace DravaFen.Features.Stills
{
    public class RecordingDirectorySyncService : ObservableObject
    {
        private readonly DataLoggingService? dataLoggingService;
        private readonly IPathParsingService? dataParsingService;
        private readonly IPathParsingService pictureParsingService;
        private readonly PathService picturePathService;
        private readonly PicturePathVM picturePathVM;
        private string? dataPath;

        /// <summary>
        /// Chains to the full constructor with no data logging, so only picture paths are synced.
        /// </summary>
        public RecordingDirectorySyncService(
            SoldeNiaRecorder recordingVM,
            PicturePathVM picturePathVM,
            PathService picturePathService,
            IPathParsingService pictureParsingService) : this(recordingVM, picturePathVM, picturePathService, pictureParsingService, null, null)
        {

        }

        public bool IsListening { get; set; } = true;

        public RecordingDirectorySyncService(
            SoldeNiaRecorder recordingVM,
            PicturePathVM picturePathVM,
            PathService picturePathService,
            IPathParsingService pictureParsingService,
            DataLoggingService? dataLoggingService,
            IPathParsingService? dataParsingService)
        {
            this.picturePathVM = picturePathVM;
            this.picturePathService = picturePathService;
            this.pictureParsingService = pictureParsingService;
            this.dataLoggingService = dataLoggingService;
            this.dataParsingService = dataParsingService;
            // The recorder is subscribed once here and never unsubscribed.
            recordingVM.PathTimeParsed += RecordingVM_PathTimeParsed; ;
            recordingVM.RecordingStateChanged += RecordingVM_RecordingStateChanged;
        }

        private void RecordingVM_PathTimeParsed(object? sender, string e)
        {
            if (!IsListening)
            {
                return;
            }

            // Both the logging service and its parser are needed; with either missing, only the
            // picture path is updated.
            if (dataLoggingService != null && dataParsingService != null)
            {
                string folderPath = Path.GetDirectoryName(e);
                folderPath = dataParsingService.Parse(folderPath, true);
                string fileName = Path.GetFileName(e);
                // The recording's file name becomes the log name: ".mp4" is swapped for ".csv",
                // and the channel is filled in from PicturePathVM's Id.
                fileName = PathParsingService.ParseChannel(fileName.Replace(".mp4", ".csv"), picturePathVM.Id, "current");
                dataPath = Path.Combine(folderPath, fileName);
                // A log already running is restarted at the new file; any exception from that is
                // ignored.
                if (dataLoggingService.IsLogging)
                {
                    try
                    {
                        dataLoggingService.StartLogging(dataPath);
                    }
                    catch
                    {
                    }
                }
            }
            string path = pictureParsingService.Parse(e, true);

            string enclosingDirectory = Path.GetDirectoryName(path);
            string subDirectories = picturePathVM.FilenameTemplate;
            // The recording's folder is combined with the unparsed filename template, so stills
            // taken during recording land beside the video.
            path = Path.Combine(enclosingDirectory, subDirectories);
            picturePathService.PathTemplate = path;
        }

        private void RecordingVM_RecordingStateChanged(object? sender, RecordingStates e)
        {
            if (!IsListening)
            {
                if (e == RecordingStates.Idle)
                {
                    IsListening = false;
                }
                return;
            }
            // Logging starts at the path from the last PathTimeParsed event; before any such event
            // dataPath is still null.
            if (e == RecordingStates.Recording)
            {
                // Without a logging service, the Recording state has nothing else to do.
                if(dataLoggingService is null)
                {
                    return;
                }
                try
                {
                    dataLoggingService.StartLogging(dataPath);
                }
                catch
                {
                }
            }
            if (e == RecordingStates.Idle)
            {
                // The combined template from PicturePathVM replaces the recording folder, so
                // stills go back to their own location.
                picturePathService.PathTemplate = picturePathVM.GetFullPathTemplate();
                if(dataLoggingService is null)
                {
                    return;
                }
                dataLoggingService?.StopLogging();
            }
        }
    }
}
