/*
 * Holds the settings for two mutually exclusive video layouts, a picture-in-picture window and a
 * split screen, each with its chosen video, size and aspect-ratio lock. Turning one layout on
 * through its Enabled setter turns the other off and raises ShowProgress, which UpdateCallback
 * clears after the base update runs. The aspect-ratio setters snap sizes: PiPEnforceAR squares the
 * window to its smaller side via PiPSize, and SplitEnforceAR resets the split to 50. Close and
 * Reset switch both layouts off, and GetPropertyObject exposes the enable flags, locks, sizes and
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Overlay.Attributes;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class PiPSplitVM : BaseOverlayVM
    {
        private string orientation;

        private bool pipEnabled;

        private bool pipEnforceAr = true;

        /// <summary>
        /// PiP height and width start at 25 each; PiPSize reads the smaller of the two.
        /// </summary>
        private int height = 25;

        private string pipVideo;

        private bool showProgress;

        private bool splitEnforceAr = true;

        private bool splitscreenEnabled;

        private string splitscreenVideo;

        /// <summary>
        /// Defaults to 50, the same value SplitEnforceAR forces when it is turned on.
        /// </summary>
        private int splitSize = 50;

        private int width = 25;

        private int xOffset;

        private int yOffset;

        public PiPSplitVM(
            string id,
            ISettingsService settings,
            List<string> videos,
            IDispatcher dispatcher)
            : base(
                   id,
                   settings,
                   dispatcher)
        {
            this.pipVideo = "Video1";
            this.splitscreenVideo = "Video1";

            this.Videos = new ObservableCollection<string>(videos);

            // The first entry of the supplied list becomes both the PiP and split video; an empty
            // list makes First throw InvalidOperationException.
            this.splitscreenVideo = this.pipVideo = this.Videos.First();
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.SplitOrientation)]
        public string Orientation
        {
            get
            {
                // A first read with no value falls back to Orientations[0], "Bottom", and keeps
                // it.
                if (this.orientation == null)
                {
                    this.orientation = this.Orientations[0];
                }

                return this.orientation;
            }

            set
            {
                this.Set(
                    "Orientation",
                    ref this.orientation,
                    value);
            }
        }

        /// <summary>
        /// A new four-item list is built on every read, with "Bottom" first.
        /// </summary>
        public List<string> Orientations => new List<string>
                                                {
                                                    "Bottom",
                                                    "Right",
                                                    "Top",
                                                    "Left"
                                                };

        [OverlayPropertyType(Enums.OverlayPropertyTypes.PiPEnabled)]
        public bool PiPEnabled
        {
            get => this.pipEnabled;
            set
            {
                // Turning PiP on first clears SplitscreenEnabled; that setter receives false, so
                // it does not call back into this one. Turning PiP off leaves the split and
                // progress flags alone.
                if (value)
                {
                    this.SplitscreenEnabled = false;
                    this.ShowProgress = true;
                }

                this.Set(
                    "PiPEnabled",
                    ref this.pipEnabled,
                    value);
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.PiPAr)]
        public bool PiPEnforceAR
        {
            get => this.pipEnforceAr;
            set
            {
                this.Set(
                    "PiPEnforceAR",
                    ref this.pipEnforceAr,
                    value);

                // With the lock on, both sides take the smaller one through PiPSize; for height 30
                // and width 20 both become 20.
                if (value)
                {
                    this.PiPSize = Math.Min(this.PiPHeight, this.PiPWidth);
                }
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.PiPHeight)]
        public int PiPHeight
        {
            get => this.height;

            set
            {
                this.Set(
                    "PiPHeight",
                    ref this.height,
                    value);
            }
        }

        public int PiPSize
        {
            get => Math.Min(
                this.PiPHeight,
                this.PiPWidth);
            set
            {
                // Ignored while the aspect-ratio lock is off; with it on, one value sets both
                // sides, keeping the window square.
                if (this.pipEnforceAr)
                {
                    this.PiPHeight = value;
                    this.PiPWidth = value;
                }
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.PiPVideo)]
        public string PiPVideo
        {
            get => this.pipVideo;
            set
            {
                this.Set(
                    "PiPVideo",
                    ref this.pipVideo,
                    value);
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.PiPWidth)]
        public int PiPWidth
        {
            get => this.width;

            set
            {
                this.Set(
                    "PiPWidth",
                    ref this.width,
                    value);
            }
        }

        public bool ShowProgress
        {
            get => this.showProgress;
            set => this.Set(
                "ShowProgress",
                ref this.showProgress,
                value);
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.SplitAr)]
        public bool SplitEnforceAR
        {
            get => this.splitEnforceAr;
            set
            {
                this.Set(
                    "SplitEnforceAR",
                    ref this.splitEnforceAr,
                    value);

                // Enabling the lock returns the split to an even 50.
                if (value)
                {
                    this.SplitSize = 50;
                }
            }
        }

        [OverlayPropertyType(Enums.OverlayPropertyTypes.SplitEnabled)]
        public bool SplitscreenEnabled
        {
            get => this.splitscreenEnabled;
            set
            {
                // Mirror of PiPEnabled: enabling the split clears PiP, which receives false and
                // does not recurse, and raises ShowProgress.
                if (value)
                {
                    this.PiPEnabled = false;
                    this.ShowProgress = true;
                }

                this.Set(
                    "SplitscreenEnabled",
                    ref this.splitscreenEnabled,
                    value);
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.SplitVideo)]
        public string SplitscreenVideo
        {
            get => this.splitscreenVideo;
            set
            {
                this.Set(
                    "SplitscreenVideo",
                    ref this.splitscreenVideo,
                    value);
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.SplitSize)]
        public int SplitSize
        {
            get => this.splitSize;
            set
            {
                this.Set(
                    "SplitSize",
                    ref this.splitSize,
                    value);
            }
        }

        public ObservableCollection<string> Videos { get; }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.PiPxOffset)]
        public int XOffset
        {
            get => this.xOffset;

            set
            {
                this.Set(
                    "XOffset",
                    ref this.xOffset,
                    value);
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.PiPyOffset)]
        public int YOffset
        {
            get => this.yOffset;

            set
            {
                this.Set(
                    "YOffset",
                    ref this.yOffset,
                    value);
            }
        }

        public override void UpdateCallback(SoldeNiaOverlayVM vm)
        {
            base.UpdateCallback(vm);

            // The progress flag set by enabling either layout is cleared once the base update has
            // run.
            this.ShowProgress = false;
        }

        public override void Close()
        {
            // Both layouts are switched off before base.Close runs.
            this.PiPEnabled = false;
            this.SplitscreenEnabled = false;
            base.Close();
        }

        public override void Reset()
        {
            // Any exception from these setters is caught and discarded, so the remaining steps are
            // skipped.
            try
            {
                this.PiPEnabled = false;
                this.PiPVideo = this.Videos.FirstOrDefault();
                this.XOffset = 0;
                this.YOffset = 0;
                // PiPSize only takes effect when the lock is on; the explicit height and width
                // that follow set 25 either way.
                this.PiPSize = 25;
                this.PiPHeight = 25;
                this.PiPWidth = 25;

                this.SplitscreenEnabled = false;
                // FirstOrDefault gives null rather than throwing when Videos is empty.
                this.SplitscreenVideo = this.Videos.FirstOrDefault();
                this.Orientation = this.Orientations.FirstOrDefault();
                this.SplitSize = 50;
            }
            catch (Exception)
            {
            }
        }

        public override object GetPropertyObject()
        {
            // Video names and orientation are not part of this object.
            return new
                       {
                           this.PiPEnabled,
                           this.SplitscreenEnabled,
                           this.PiPEnforceAR,
                           this.SplitEnforceAR,
                           this.PiPHeight,
                           this.PiPWidth,
                           this.SplitSize,
                           this.XOffset,
                           this.YOffset,
                       };
        }

        public override string ToString()
        {
            // Returns a fixed hidden text element with font size 20, independent of every property
            // of this instance.
            return
                @"<text show='no' width='0.469%' height='3.148%' h-pos='5.000%' v-pos='5.000%' scale='text-scale' type='text' font='Arial' font-size='" + 20 +"' color='White' word-break='no'/>";
        }
    }
}
