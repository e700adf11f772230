using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using MPLATFORMLib;

namespace SoldeNia.WPF.Shared.Medialooks
{
    /// <summary>
    /// Takes a picture from the start of a video file by opening it with an MPlatform file object.
    /// </summary>
    public class MedialooksThumbnailService
    {
        private readonly FileInfo file;

        public MedialooksThumbnailService(FileInfo file)
        {
            this.file = file;
        }

        /// <summary>
        /// The first frame as a bitmap the caller disposes. Throws when the file gives no frame.
        /// </summary>
        public Task<Bitmap> GetThumbnailAsync() => Task.Run(() =>
        {
            var mFile = new MFileClass();
            try
            {
                mFile.FileNameSet(file.FullName, string.Empty);
                mFile.ObjectFrameGet(out MFrame frame, string.Empty);
                if (frame == null)
                {
                    throw new InvalidDataException($"{file.Name} gave no picture.");
                }

                try
                {
                    return MedialooksFrameConverter.MFrame2Bitmap(ref frame);
                }
                finally
                {
                    MedialooksFrameConverter.ReleaseComObj(frame);
                }
            }
            finally
            {
                mFile.ObjectClose();
            }
        });
    }
}
