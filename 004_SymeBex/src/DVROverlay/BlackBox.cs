/*
 * Holds a static, settable list of BlackBoxDrive entries, each pairing a drive name with a count
 * of recordings. The list starts empty.
 */
using System.Collections.Generic;
using System.IO;

namespace SymeBex.DVROverlay
{
    public static class BlackBox
    {
        public static List<BlackBoxDrive> BlackBoxDrives { get => blackBoxDrives; set => blackBoxDrives = value; }

        private static List<BlackBoxDrive> blackBoxDrives = new List<BlackBoxDrive>();
        private static List<FileInfo> videos = new List<FileInfo>();
    }

    public class BlackBoxDrive
    {
        public int AmountRecording { get; set; }

        public string Name { get; set; }
    }
}
