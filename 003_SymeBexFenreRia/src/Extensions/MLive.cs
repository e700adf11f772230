using MPLATFORMLib;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Extensions
{
    /// <summary>
    /// Device, input, format and audio choices on a live source by name, over the SDK's
    /// DeviceSet/DeviceGet calls.
    /// </summary>
    public static class MLive
    {
        /// <summary>
        /// Lists the capture devices now present; the list is read in full at the call, so calling
        /// it refreshes the source's device list even when the result is not used.
        /// </summary>
        public static IEnumerable<string> GetCaptureDevices(this MLiveClass live) => GetDevices(live, "video");

        /// <summary>
        /// Lists the inputs (lines) of the chosen video device, e.g. SDI or HDMI, or the sources an
        /// NDI receiver sees.
        /// </summary>
        public static IEnumerable<string> GetVideoInputs(this MLiveClass live) => GetDevices(live, "video::line-in");

        /// <summary>
        /// The source counts as having video when its input format has a picture size.
        /// </summary>
        public static Task<bool> HasVideoAsync(this MLiveClass live)
        {
            return Task.Run(() =>
            {
                live.FormatVideoGet(eMFormatType.eMFT_Input, out M_VID_PROPS props, out _, out _);
                return props.nWidth > 0 && props.nHeight > 0;
            });
        }

        /// <summary>
        /// Picks the external audio device and applies the gain.
        /// </summary>
        public static void SetAudioDevice(this MLiveClass live, string device, int gain)
        {
            live.DeviceSet("ext_audio", device, string.Empty);
            live.SetAudioGain(gain);
        }

        /// <summary>
        /// Gain runs from 0 to 100 and is sent as an offset from -100, so 100 sends 0 and 0 sends
        /// -100.
        /// </summary>
        public static void SetAudioGain(this MLiveClass live, int gain)
        {
            live.PropsSet("object::audio_gain", (gain - 100).ToString());
        }

        /// <summary>
        /// The device type is sent in lower case, e.g. "Video" becomes "video".
        /// </summary>
        public static void SetDevice(this MLiveClass live, string deviceType, string name)
        {
            live.DeviceSet(deviceType.ToLower(), name, string.Empty);
        }

        /// <summary>
        /// Sets the first input format whose name contains the given text, e.g. "1920x1080@29.97i";
        /// nothing is set when no listed format contains it.
        /// </summary>
        public static void SetFormat(this MLiveClass live, string format)
        {
            if (string.IsNullOrEmpty(format))
                return;

            live.FormatVideoGetCount(eMFormatType.eMFT_Input, out int count);

            for (int i = 0; i < count; i++)
            {
                live.FormatVideoGetByIndex(eMFormatType.eMFT_Input, i, out M_VID_PROPS props, out string name);

                if (name != null && name.Contains(format))
                {
                    live.FormatVideoSet(eMFormatType.eMFT_Input, ref props);
                    return;
                }
            }
        }

        public static void SetInput(this MLiveClass live, string input)
        {
            live.DeviceSet("video::line-in", input, string.Empty);
        }

        private static List<string> GetDevices(MLiveClass live, string deviceType)
        {
            var devices = new List<string>();

            live.DeviceGetCount(0, deviceType, out int count);

            for (int i = 0; i < count; i++)
            {
                live.DeviceGetByIndex(0, deviceType, i, out string name, out _);
                devices.Add(name);
            }

            return devices;
        }
    }
}
