using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Checks on the form of paths and names; nothing on disk is looked at.
    /// </summary>
    public static class Paths
    {
        private static readonly string[] ReservedWindowsNames =
            new[] { "CON", "PRN", "AUX", "NUL" }
            .Concat(Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i }))
            .ToArray();

        /// <summary>
        /// True for "\\server\share" with an optional folder path after it; the server is given
        /// back.
        /// </summary>
        public static bool IsValidUNCPath(string path, out string server)
        {
            var match = Regex.Match(path ?? string.Empty, @"^\\\\([^\\/:*?""<>|\s][^\\/:*?""<>|]*)\\([^\\/:*?""<>|]+)(\\[^\\/:*?""<>|]*)*$");
            server = match.Success ? match.Groups[1].Value : string.Empty;
            return match.Success;
        }

        /// <summary>
        /// Whether <paramref name="name"/> can be a single file or folder name on the file
        /// system: UNIX forbids "/" and NUL and the names "." and ".."; Windows also forbids
        /// &lt;&gt;:"\|?* and control characters, a trailing dot or space, and the device names
        /// (CON, COM1...). Spaces are refused unless <paramref name="allowSpaces"/>.
        /// </summary>
        public static bool IsLegalFileOrFolderName(string name, FileSystem fileSystem, bool allowSpaces)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.Contains('/') || name.Contains('\0'))
            {
                return false;
            }

            if (!allowSpaces && name.Contains(' '))
            {
                return false;
            }

            if (fileSystem == FileSystem.UNIX)
            {
                return true;
            }

            return name.IndexOfAny("<>:\"\\|?*".ToCharArray()) < 0
                && !name.Any(char.IsControl)
                && !name.EndsWith(".") && !name.EndsWith(" ")
                && !ReservedWindowsNames.Contains(name.Split('.')[0].TrimEnd(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
