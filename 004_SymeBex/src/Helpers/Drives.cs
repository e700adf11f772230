using System.IO;
namespace SymeBex.Helpers
{
    /// <summary>
    /// Checks on local drives.
    /// </summary>
    public static class Drives
    {
        /// <summary>
        /// A drive is valid when it is ready and reports a size above zero.
        /// </summary>
        public static bool IsValidDrive(DriveInfo drive)
        {
            try
            {
                return drive != null && drive.IsReady && drive.TotalSize > 0;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Free space as a fraction of the total size, e.g. 50 GB free of 200 GB gives 0.25; a drive
        /// that is not valid gives 0.
        /// </summary>
        public static double DrivePercentRemaining(DriveInfo drive)
        {
            if (!IsValidDrive(drive))
            {
                return 0;
            }

            return (double)drive.AvailableFreeSpace / drive.TotalSize;
        }
    }
}
