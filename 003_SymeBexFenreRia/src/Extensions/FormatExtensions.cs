using System.Text.RegularExpressions;

namespace SymeBex.FenreRia.Extensions
{
    public static class FormatExtensions
    {
        /// <summary>
        /// Shortens a video format name to its size and rate, e.g. "HD1080 59.94i 1920x1080@29.97i
        /// 16:9" gives "1920x1080@29.97i". A name without that part is returned as it is, so the
        /// call can be repeated on its own result.
        /// </summary>
        public static string ToFriendlyFormat(this string format)
        {
            if (string.IsNullOrEmpty(format))
                return format;

            Match match = Regex.Match(format, @"\d+x\d+@\d+(\.\d+)?\w?");

            return match.Success ? match.Value : format;
        }
    }
}
