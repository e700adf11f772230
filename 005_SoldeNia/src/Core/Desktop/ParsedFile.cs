/*
 * Wraps a FileInfo. ToString builds a path from the file's parsed name, its directory and its
 * extension through FilesFolders.FileWithSeqNum, or returns the text "null" when no file was
 * given.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using System.IO;
using System.Runtime.CompilerServices;

namespace SoldeNia.Core.Desktop
{
    public class ParsedFile
    {
        private readonly FileInfo file;

        public ParsedFile(FileInfo file) { this.file = file; }
        public override string ToString()
        {
            return file == null ? "null"
                : FilesFolders.FileWithSeqNum(
                    Path.GetFileNameWithoutExtension(FilesFolders.ParseFilename(file.FullName)),
                        Path.GetDirectoryName(file.FullName), Path.GetExtension(file.FullName), false).FullName;
        }
    }
}
