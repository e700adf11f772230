/*
 * Presents one sync recording session to the grid UI. It forwards start and stop requests and the
 * split time to SyncRecordingService, and mirrors the service's duration, state, split time and
 * errors into bindable properties and dialogs. Each service callback is ignored unless the grid
 * mode tracker reports grid mode active, and property updates are marshalled onto the dispatcher.
 * Before start or stop, the recording path is checked on a worker with a one-second limit, so an
 * unreachable path cannot hold the command. The directory the service sets is re-raised as
 * DirectorySet.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Recording;
using System;
using System.IO;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DravaFen.Features.Grid
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class GridRecordingVM : ObservableObject, ISetting, IId
    {
        private readonly IDialogService dialogService;
        private readonly IDispatcher dispatcher;
        private readonly Func<SoldeNiaRecorder, int> getChannelNumber;
        private readonly IGridModeTracker gridModeTracker;
        private readonly SyncRecordingService? syncRecordingService;

        private bool isRecording;
        private TimeSpan recordingDuration;
        private RecordingStates recordingState;
        private bool reevaluateTags;
        private RelayCommand? startCmd;
        private RelayCommand? startRDICmd;
        private RelayCommand? stopCmd;
        private RelayCommand? stopRDICmd;
        private RelayCommand? takeFramegrabsCmd;

        /// <summary>
        /// Sets only Id. The service and other collaborators stay null, which is why the
        /// SplitTimeMinutes setter checks syncRecordingService.
        /// </summary>
        [JsonConstructor]
        public GridRecordingVM(int id)
        {
            Id = id;
        }

        /// <summary>
        /// getChannelNumber turns the recorder that raised an error into the channel number shown
        /// in the error message.
        /// </summary>
        public GridRecordingVM(
            SyncRecordingService syncRecordingService,
            IDialogService dialogService,
            IDispatcher dispatcher,
            int id,
            IGridModeTracker gridModeTracker,
            Func<SoldeNiaRecorder, int> getChannelNumber
        )
            : this(id)
        {
            this.syncRecordingService = syncRecordingService;
            this.dialogService = dialogService;
            this.dispatcher = dispatcher;
            this.gridModeTracker = gridModeTracker;
            this.getChannelNumber = getChannelNumber;

            syncRecordingService.SplitTimeMinutesChanged += SyncRecordingService_SplitTimeMinutesChanged;
            syncRecordingService.RecordingDurationChanged += SyncRecordingService_RecordingDurationChanged;
            syncRecordingService.RecordingStateChanged += SyncRecordingService_RecordingStateChanged;
            syncRecordingService.RecordingError += SyncRecordingService_RecordingError;
            // Passes the service's original sender and directory on unchanged.
            syncRecordingService.DirectorySet += (s, e) => DirectorySet?.Invoke(s, e);
        }

        public event EventHandler<DirectoryInfo>? DirectorySet;

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public bool IsRecording
        {
            get { return isRecording; }
            private set { Set(nameof(IsRecording), ref isRecording, value); }
        }

        [JsonIgnore]
        public TimeSpan RecordingDuration
        {
            get { return recordingDuration; }
            private set { Set(nameof(RecordingDuration), ref recordingDuration, value); }
        }

        [JsonIgnore]
        public RecordingStates RecordingState
        {
            get { return recordingState; }
            // IsRecording is derived only here. It becomes true exactly when the new state is
            // Recording, and only when the state actually changes.
            private set
            {
                if (Set(nameof(RecordingState), ref recordingState, value) == false)
                {
                    return;
                }
                IsRecording = value == RecordingStates.Recording;
            }
        }

        public bool ReevaluateTags
        {
            get { return reevaluateTags; }
            set { Set(nameof(ReevaluateTags), ref reevaluateTags, value); }
        }

        /// <summary>
        /// Defaults to 15. The setter pushes a changed value to the service when one is present.
        /// The service's SplitTimeMinutesChanged event writes back through the setter, and Set
        /// stops the round trip once the values agree.
        /// </summary>
        private int splitTimeMinutes = 15;

        public int SplitTimeMinutes
        {
            get { return splitTimeMinutes; }
            set
            {
                if (Set(nameof(SplitTimeMinutes), ref splitTimeMinutes, value))
                {
                    if (syncRecordingService == null) return;
                    syncRecordingService.SplitTimeMinutes = value;
                }
            }
        }

        /// <summary>
        /// The start task is discarded, so the command returns without waiting. The resulting state
        /// and duration arrive later through the service events.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd =>
            startCmd ??= new RelayCommand(
                async () =>
                {
                    if (await IsPathValidAsync() == false)
                    {
                        return;
                    }

                    _ = syncRecordingService.StartRecordingAsync();
                },
                false
            );

        [JsonIgnore]
        public RelayCommand StopCmd =>
            stopCmd ??= new RelayCommand(
                async () =>
                {
                    if (await IsPathValidAsync() == false)
                    {
                        return;
                    }

                    _ = syncRecordingService.StopRecordingAsync();
                },
                false
            );

        /// <summary>
        /// Only SplitTimeMinutes is copied from the clone. Recording state is runtime data and is
        /// not part of the settings.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            var vm = clone as GridRecordingVM;

            SplitTimeMinutes = vm.SplitTimeMinutes;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Races IsPathValid on the thread pool against a 1000 ms delay. If the delay wins, it
        /// shows the inaccessible-path dialog and returns false while the check keeps running.
        /// Otherwise it returns the check's result, which has already been written to isValid. For
        /// example, a drive that stalls for 5 s yields false after about 1 s.
        /// </summary>
        private async Task<bool> IsPathValidAsync()
        {
            var isValid = false;
            var isPathValidTask = Task.Run(() => (isValid = IsPathValid()));

            var timeoutTask = Task.Delay(1000);

            var completedTask = await Task.WhenAny(isPathValidTask, timeoutTask);
            if (completedTask != isPathValidTask)
            {
                dialogService.ShowDialog(
                    "Path is inaccessable. Could be an offline network drive."
                );
                return false;
            }

            return isValid;
        }

        /// <summary>
        /// Returns false with an explanation when the service rejects the path. Returns false
        /// without a message when the check throws.
        /// </summary>
        private bool IsPathValid()
        {
            try
            {
                if (syncRecordingService.IsPathValid() == false)
                {
                    dialogService.Show(
                        "The directory configuration for Priority Mode and Sync Mode are independent. Please select a folder from the lower right Folder Settings button while in Sync Mode."
                    );
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private void SyncRecordingService_RecordingDurationChanged(
            object? sender,
            TimeSpan e
        )
        {
            // Events that arrive while grid mode is inactive are dropped and not replayed later.
            if (!gridModeTracker.IsActive) return;
            dispatcher.Invoke(() =>
            {
                RecordingDuration = e;
            });
        }

        private void SyncRecordingService_RecordingError(object? sender, string e)
        {
            if (!gridModeTracker.IsActive) return;

            string msg = e;
            // The sender is cast to SoldeNiaRecorder. A negative channel number means the error
            // belongs to a clip and not to a channel.
            int num = getChannelNumber((SoldeNiaRecorder)sender);
            
            // For text shaped like "Cam1,Disk full", group 2 is "Disk full", giving "Error
            // recording on Channel 3:\nDisk full" when num is 3. Text without a word followed by a
            // comma is shown as it is. Because .+ stops at a line break, only the first line of
            // the detail is kept.
            Match match = Regex.Match(e, "(\\w+),(.+)");
            if (match.Success)
            {
                msg = $"Error recording on Channel {num}:\n{match.Groups[2].Value}";
                if (num < 0)
                {
                    msg = $"Error recording clip:\n{match.Groups[2].Value}";
                }
            }
            dialogService.ShowDialog(msg, "Grid Recording Error");
        }

        private void SyncRecordingService_RecordingStateChanged(
            object? sender,
            RecordingStates e
        )
        {
            if (!gridModeTracker.IsActive) return;
            dispatcher.Invoke(() =>
            {
                // Setting the state here also updates IsRecording on the dispatcher thread.
                RecordingState = e;
            });
        }

        private void SyncRecordingService_SplitTimeMinutesChanged(object? sender, int e)
        {
            if (!gridModeTracker.IsActive) return;
            dispatcher.Invoke(() =>
            {
                // Goes through the setter, which sends the value back to the service only if it
                // differs from the stored one.
                SplitTimeMinutes = e;
            });
        }
    }
}
