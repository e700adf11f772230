using MPLATFORMLib;
using SymeBex.FenreRia.Interfaces;
using System.Drawing;

namespace SymeBex.FenreRia.Extensions
{
    public static class MObjectExtensions
    {
        /// <summary>
        /// A preview input answers with its own rule; any other object gives the size of the
        /// video it puts out, or an empty size when it has no format.
        /// </summary>
        public static Size GetResolution(this IMObject mObject)
        {
            if (mObject is IPreviewInput input)
                return input.GetResolution();

            if (mObject is IMFormat format)
            {
                format.FormatVideoGet(eMFormatType.eMFT_Output, out M_VID_PROPS props, out _, out _);
                return new Size(props.nWidth, props.nHeight);
            }

            return Size.Empty;
        }
    }
}
