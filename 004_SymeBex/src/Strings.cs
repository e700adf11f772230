using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SymeBex
{
    /// <summary>
    /// Text helpers shared by the SymeBex parts.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// Turns a screen device name into the monitor name shown to users, e.g. "\\.\DISPLAY2"
        /// gives "Monitor 2". Names without a display number are returned unchanged.
        /// </summary>
        public static string DisplayToMonitor(string deviceName)
        {
            if (deviceName == null)
            {
                return null;
            }

            var match = Regex.Match(deviceName, @"DISPLAY(\d+)$", RegexOptions.IgnoreCase);
            return match.Success ? "Monitor " + match.Groups[1].Value : deviceName;
        }

        /// <summary>
        /// True when the text holds a character that is not allowed in a file name.
        /// </summary>
        public static bool ContainsBadChars(string input) => input != null && input.IndexOfAny(Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray()) >= 0;

        /// <summary>
        /// Writes control characters, quotes and backslashes as C-style escapes, e.g. a line break
        /// becomes the two characters \n.
        /// </summary>
        public static string ToLiteral(this string input)
        {
            if (input == null)
            {
                return null;
            }

            var builder = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\\"); break;
                    case '"': builder.Append("\\\""); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\t': builder.Append(@"\t"); break;
                    case '\0': builder.Append(@"\0"); break;
                    default:
                        if (char.IsControl(c))
                        {
                            builder.Append(@"\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            builder.Append(c);
                        }

                        break;
                }
            }

            return builder.ToString();
        }
    }
}
