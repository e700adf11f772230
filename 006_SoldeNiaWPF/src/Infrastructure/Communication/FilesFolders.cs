using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// File and folder names with sequence numbers ("name_001.mp4"), and folder listings.
    /// </summary>
    public static class FilesFolders
    {
        /// <summary>
        /// Every folder below <paramref name="directory"/>, at any depth.
        /// </summary>
        public static IEnumerable<string> GetAllDirectories(string directory) =>
            Directory.GetDirectories(directory, "*", SearchOption.AllDirectories);

        /// <summary>
        /// The path with the sequence number ("_001") taken off the end of its file name.
        /// </summary>
        public static string ParseFilename(string path)
        {
            var name = Regex.Replace(Path.GetFileNameWithoutExtension(path), @"_\d+$", string.Empty);
            return Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, name + Path.GetExtension(path));
        }

        /// <summary>
        /// The first file in <paramref name="directory"/> that does not exist yet: "name.ext"
        /// itself unless <paramref name="alwaysNumber"/>, then "name_001.ext", "name_002.ext"...
        /// </summary>
        public static FileInfo FileWithSeqNum(string name, string directory, string extension, bool alwaysNumber)
        {
            var file = new FileInfo(Path.Combine(directory, name + extension));
            if (!alwaysNumber && !file.Exists)
            {
                return file;
            }

            for (var i = 1; ; i++)
            {
                file = new FileInfo(Path.Combine(directory, $"{name}_{i:000}{extension}"));
                if (!file.Exists)
                {
                    return file;
                }
            }
        }
    }
}
