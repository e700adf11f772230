using MPLATFORMLib;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.RTSPOutput
{
    public partial class RTSPOutputVM
    {
        /// <summary>
        /// Publishes the first started input to the local RTSP server (rtsp-simple-server) at
        /// rtsp://IPAddress:port/live{Id}; with no input started nothing happens.
        /// </summary>
        public async Task Start()
        {
            await Task.Run(() =>
            {
                var input = inputs.FirstOrDefault(i => i.IsStarted == true);
                if (input == null || writer != null)
                {
                    return;
                }

                IsStarted = null;

                // The source is scaled only when a size or a rate other than the source's is set.
                IMObject source = input.GetMObject();
                if (Resolution != default || Framerate != 0)
                {
                    scaledInput = scaler.GetScaledSource(source, Resolution, Framerate);
                    source = scaledInput.GetMObject();
                }

                StreamAddress = $"rtsp://{IPAddress}:{port}/live{Id}";

                writer = new MWriterClass();
                writer.OnEvent += Writer_OnEventSafe;
                writer.WriterNameSet(StreamAddress, $"format='rtsp' video::codec='{(Encoder == "mpeg4" ? "mpeg4" : "libx264")}'");
                writer.ObjectStart(source);

                writer.ObjectStateGet(out eMState state);
                IsStarted = state == eMState.eMS_Running;
            });
        }
    }
}
