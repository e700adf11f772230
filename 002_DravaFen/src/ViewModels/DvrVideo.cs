using DravaFen.Features.Edge;
using DravaFen.Features.RDI;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using GalaSoft.MvvmLight;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.ViewModels
{
    /// <summary>
    /// The buttons of one channel in the DVR layout: its edge output and its input choice.
    /// </summary>
    public class ControlButtonVM : ObservableObject
    {
        public ControlButtonVM(EdgeOutputVM edgeOutput, InputMonitorService inputMonitor)
        {
            EdgeOutput = edgeOutput;
            InputMonitor = inputMonitor;
        }

        public EdgeOutputVM EdgeOutput { get; }

        public InputMonitorService InputMonitor { get; }
    }

    /// <summary>
    /// One channel of the DVR layout: what it records, shows and grabs, and the preview shown large.
    /// </summary>
    public class DvrVideo : ObservableObject
    {
        public DvrVideo(SoldeNiaRecorderVM recorder, InputMonitorService inputMonitor, PreviewVM preview, ControlButtonVM controlButtons, RDIVM rdi, PictureTakingVM pictureTaking, PreviewVM mainPreview)
        {
            Recorder = recorder;
            InputMonitor = inputMonitor;
            Preview = preview;
            ControlButtons = controlButtons;
            RDI = rdi;
            PictureTaking = pictureTaking;
            MainPreview = mainPreview;
        }

        public SoldeNiaRecorderVM Recorder { get; }

        public InputMonitorService InputMonitor { get; }

        public PreviewVM Preview { get; }

        public ControlButtonVM ControlButtons { get; }

        public RDIVM RDI { get; }

        public PictureTakingVM PictureTaking { get; }

        public PreviewVM MainPreview { get; }
    }
}
