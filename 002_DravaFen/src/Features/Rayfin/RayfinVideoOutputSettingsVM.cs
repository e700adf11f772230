/*
 * Shows a camera's video output mode over REST, lets the user change it, and runs a fixed-length
 * progress count while the change takes effect. The current format, converter type and supported
 * modes are fetched once at construction and applied through the dispatcher. Sending a new format
 * starts a timer that counts ticks up to Maximum and then clears IsChangingResolution. The wait
 * ends after a fixed time, not on any reply from the camera.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Timers;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    public class RayfinVideoOutputSettingsVM : ObservableObject
    {
        public ObservableCollection<string> SupportedVideoOutputModes { get; } = [];
        private static readonly TimeSpan UpdateTime = TimeSpan.FromSeconds(30);
        private const int UpdateFramerate = 10;
        private readonly IDispatcher dispatcher;
        private readonly RestHelper rest;
        private bool isChangingResolution;
        /// <summary>
        /// Ticks per second times seconds: 10 × 30 = 300 ticks. TimeSpan.Seconds is only the 0–59
        /// seconds component, so this product holds only while UpdateTime stays under a minute.
        /// </summary>
        private int maximum = (UpdateFramerate * UpdateTime.Seconds);
        private string outputFormat;
        private System.Timers.Timer updateProgressTimer = new()
        {
            Enabled = false,
            Interval = TimeSpan.FromMilliseconds(1000 / UpdateFramerate).Milliseconds
        };
        private string selectedVideoFormat;
        private RelayCommand setVideoOutputCmd;
        private int timeElapsed = 0;
        private string videoConverterType;

        public RayfinVideoOutputSettingsVM(RestHelper rest, IDispatcher dispatcher)
        {
            this.rest = rest;
            this.dispatcher = dispatcher;
            // Not awaited, so the constructor returns before the requests finish and the
            // properties fill in later.
            LoadSettings();
            updateProgressTimer.Elapsed += UpdateProgressTimer_Elapsed;
        }

        public bool IsChangingResolution
        {
            get { return this.isChangingResolution; }
            set
            {
                Set(() => IsChangingResolution, ref this.isChangingResolution, value);
            }
        }
        public int Maximum
        {
            get
            {
                return maximum;
            }
        }
        public string OutputFormat
        {
            get { return this.outputFormat; }
            set
            {
                Set(() => OutputFormat, ref this.outputFormat, value);
                // Keeps the selection in step with the reported format, so the picker starts at
                // the current mode.
                SelectedVideoFormat = OutputFormat;
            }
        }

        public string SelectedVideoFormat
        {
            get { return this.selectedVideoFormat; }
            set
            {
                Set(() => SelectedVideoFormat, ref this.selectedVideoFormat, value);
            }
        }
        public RelayCommand SetVideoOutputCmd
        {
            get
            {
                return setVideoOutputCmd
                    ?? (setVideoOutputCmd = new RelayCommand(
                    async () =>
                    {
                        // The progress count starts only after the request completes; if the
                        // request throws, the flag and the timer are left as they were.
                        await rest.RestGetAsync($"/videooutput/output/{SelectedVideoFormat}");
                        IsChangingResolution = true;
                        updateProgressTimer.Start();
                    }));
            }
        }
        public int TimeElapsed
        {
            get { return this.timeElapsed; }
            set
            {
                Set(() => TimeElapsed, ref this.timeElapsed, value);
            }
        }

        public string VideoConverterType
        {
            get { return this.videoConverterType ?? string.Empty; }
            set { Set(ref this.videoConverterType, value); }
        }

        public async Task LoadSettings()
        {
            // A failure in any of the three requests abandons the whole load and leaves every
            // value unchanged.
            try
            {
                var outputFormat = await rest.RestGetAsync<string>("/videooutput/output");
                var videoConverterType = await rest.RestGetAsync<string>("/videooutput/videoconverter");
                var supportedList = await rest.RestGetAsync<List<string>>("/videooutput/supportedoutputmodes");
                // Applied through the dispatcher because the awaits may resume off the UI thread
                // and the collection is bound to the view.
                dispatcher.Invoke(() =>
                {
                    OutputFormat = outputFormat;
                    VideoConverterType = videoConverterType;
                    SupportedVideoOutputModes.Clear();
                    // A null list leaves the collection empty.
                    if (supportedList != null)
                    {
                        SupportedVideoOutputModes.AddRange(supportedList);
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// System.Timers.Timer raises this on a pool thread every 100 ms. The test uses &gt;, so
        /// the count stops on tick 301, then resets to zero for the next change.
        /// </summary>
        private void UpdateProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TimeElapsed++;
            if (TimeElapsed > Maximum)
            {
                updateProgressTimer.Stop();
                TimeElapsed = 0;
                IsChangingResolution = false;
            }
        }
    }
}
