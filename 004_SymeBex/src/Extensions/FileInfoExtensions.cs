using System.IO;
namespace SymeBex.Extensions
{
    public static class FileInfoExtensions
    {
        /// <summary>
        /// True while another process holds the file so that it cannot be opened for reading and
        /// writing; a missing file is not locked.
        /// </summary>
        public static bool IsLocked(this FileInfo file)
        {
            if (!File.Exists(file.FullName))
            {
                return false;
            }

            try
            {
                using var stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }
}
