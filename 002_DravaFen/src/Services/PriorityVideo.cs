/*
 * Groups the services and view models that belong to one video channel, so code working on a
 * channel can reach its input, output, recording, overlay and connection parts through one object.
 * The properties are plain settable slots filled by whoever builds the channel, and only IsActive
 * raises a change notification.
 */
using GalaSoft.MvvmLight;
using DravaFen.Features.Channels;
using DravaFen.Features.Data;
using DravaFen.Features.Edge;
using DravaFen.Features.EthernetInput;
using DravaFen.Features.Output;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Reconnection;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using DravaFen.Features.RTSPOutput;
using DravaFen.Features.VideoOutput;
using DravaFen.MediaCaptureWizard;
using DravaFen.ViewModels;
using SymeBex.DVR.ViewModels;
using SymeBex.Interfaces;
using SymeBex.Overlay.ViewModels;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Services
{
    public class PriorityVideo : ObservableObject
    {
        /// <summary>
        /// Backing field for IsActive, whose setter raises PropertyChanged through Set only when
        /// the value actually changes.
        /// </summary>
        private bool isActive;

        public BlackboxService BlackboxService { get; set; }
        public ChannelNameVM ChannelNameVM { get; set; }
        public SignalRDataReceivingService DataReceivingService { get; set; }
        public DropoutCounter DropoutCounter { get; set; }
        public EdgeInputVM EdgeInputVM { get; set; }
        public EdgeOutputVM EdgeOutputVM { get; set; }
        public MPLinkInputVM EthernetInputVM { get; set; }
        /// <summary>
        /// Numeric channel id, used in the fallback display name.
        /// </summary>
        public int ID { get; set; }
        public InputMonitorService InputMonitorService { get; set; }
        public SoldeNia.Core.Desktop.Services.TransitionerService InputTransitionerService { get; set; }
        public bool IsActive { get => isActive; set => Set(ref isActive, value); }
        public MediaCaptureService MediaCaptureService { get; set; }
        public NDIInputVM NDIInputVM { get; set; }
        public NDIOutputVM NDIOutputVM { get; set; }
        public NetworkStatsService NetworkStatsService { get; set; }
        public PreviewVM PreviewVM { get; set; }
        public RayfinConnectionVM RayfinConnectionVM { get; set; }
        public RayfinService RayfinService { get; set; }
        public RayfinStorageService RayfinStorageService { get; set; }
        public RDIVM RDIVM { get; set; }
        public RecordingSelectionService RecordingSelectionService { get; set; }
        public IRecordingTimer RecordingTimer { get; set; }
        public RTSPConnectionService RTSPConnectionService { get; set; }
        public RTSPOutputVM RTSPOutputVM { get; set; }
        /// <summary>
        /// The SRT input and output slots are typed as the UDP view models.
        /// </summary>
        public UDPInputVM SRTInputVM { get; set; }
        public UDPOutputVM SRTOutputVM { get; set; }
        public VideoOutputVM SoldeNiaOutputVM { get; set; }
        public SoldeNiaOverlayVM SoldeNiaOverlayVM { get; set; }
        public SoldeNiaMultiStreamingVM StreamingVM { get; set; }
        public StreamOutputVM StreamOutputVM { get; set; }
        public UDPInputVM UDPInputVM { get; set; }
        public UDPOutputVM UDPOutputVM { get; set; }

        public override string ToString()
        {
            // Shows the channel name when it is set, otherwise "Camera" plus the id, so ID 3 with
            // an empty name gives "Camera 3"; ChannelNameVM must be assigned before this is
            // called.
            return !string.IsNullOrEmpty(ChannelNameVM.ChannelName) ? ChannelNameVM.ChannelName : "Camera " + this.ID.ToString();
        }
    }

}
