/*
 * Sends the preview's current source out as an NDI stream whose name carries the channel number.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SymeBex.FenreRia.Models;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    public class NDIOutputVM
    {
        readonly int channel;
        readonly MRendererClass output;
        readonly SoldeNiaPreview preview;

        RelayCommand startCmd;
        RelayCommand stopCmd;

        public NDIOutputVM(SoldeNiaPreview preview, MRendererClass output, int channel)
        {
            this.preview = preview;
            this.output = output;
            this.channel = channel;
        }

        /// <summary>
        /// StartAsync has no await, so the renderer is configured and started synchronously when
        /// the command runs.
        /// </summary>
        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(() => StartAsync()));

        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(() => StopAsync()));


        public async Task StartAsync()
        {
            // Every property and device is set before ObjectStart. With a channel of 2, the
            // line-out is named "Stream NDI Output 2".
            output.PropsSet("rate-control", "true");
            output.DeviceSet("renderer", "NDI Renderer", string.Empty);
            output.DeviceSet("renderer::line-out", $"Stream NDI Output {channel}", string.Empty);
            output.ObjectStart(preview.GetSource());
        }

        public async Task StopAsync()
        {
            output.ObjectClose();
        }
    }
}
