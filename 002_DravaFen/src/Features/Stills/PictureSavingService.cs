/*
 * Saves captured images to disk as DNG or JPEG, with paths taken from PathService. It detects DNG
 * by its TIFF header, writes the raw bytes for DNG, and re-encodes or adds EXIF data for other
 * formats. The file writes are raced against a 5-second timeout. A successful save raises
 * PictureSaved with the new file. No method overwrites an existing file: a path that already
 * exists gives null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ExifLibrary;
using DravaFen.API;
using DravaFen.API.Interfaces;
using DravaFen.Services;
using SoldeNia.WPF.Shared.TimeSource;

namespace DravaFen.Features.Stills
{
    public class PictureSavingService : IAsyncPictureSaver
    {
        /// <summary>
        /// Milliseconds allowed for a background write before a TimeoutException is thrown.
        /// </summary>
        private const int Timeout = 5000;
        private readonly PathService pathService;
        private readonly ITimeSourceService timeSourceService;

        public PictureSavingService(
            PathService pathService,
            ExifService exifService,
            ITimeSourceService timeSourceService)
        {
            this.pathService = pathService;
            ExifService = exifService;
            this.timeSourceService = timeSourceService;
        }

        public event EventHandler<FileInfo>? PictureSaved;

        public ExifService ExifService { get; }

        // ---------- DNG Save Methods ----------

        /// <summary>
        /// Write DNG (TIFF) to disk
        /// </summary>
        public static async Task WriteDngAsync(Stream stream, string path)
        {
            // The stream is rewound first, so bytes already read by IsDng or a parser do not
            // shorten the copy.
            Task task = Task.Run(async () =>
            {
                stream.Position = 0;
                using var fileStream = File.Create(path);
                await stream.CopyToAsync(fileStream);
                await fileStream.FlushAsync();
            });

            // WhenAny does not cancel the copy: after a timeout it may still finish in the
            // background. An exception from the copy is not rethrown here; SavePictureAsync checks
            // afterwards that the file exists.
            Task completed = await Task.WhenAny(task, Task.Delay(Timeout));
            if (completed != task)
            {
                throw new TimeoutException($"Failed to write the file to storage:\n{path}");
            }
        }

        // ---------- JPEG Save Methods ----------

        /// <summary>
        /// Write JPEG with EXIF metadata safely
        /// </summary>
        public static async Task WriteJpgAsync(Stream stream, string path)
        {
            try
            {
                // Reads from the stream's current position, so callers must rewind it first; any
                // parse or save error surfaces as InvalidOperationException.
                ImageFile jpg = await ImageFile.FromStreamAsync(stream);
                await jpg.SaveAsync(path);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Unsupported image format or corrupted stream.", ex);
            }

        }
        
        public void PictureSaved_ClearSubscriptions()
        {
            // Clear all subscriptions
            var handlers = PictureSaved?.GetInvocationList();
            if (handlers != null) 
            {
                foreach (var handler in handlers)
                {
                    PictureSaved -= (EventHandler<FileInfo>)handler;
                }
            }
        }
        /// <summary>
        /// Save image, automatically determine path and file type, add EXIF
        /// </summary>
        public async Task<FileInfo?> SavePictureAddExifAsync(Stream imageStream)
        {
            // DNG data is saved as raw bytes without EXIF, through SavePictureAsync.
            if (IsDng(imageStream))
            {
                string path = pathService.GetParsedPath("dng");
                try
                {
                    return await SavePictureAsync(imageStream, path);
                }
                catch (Exception e)
                {
                    // When the file exists despite the error, the original exception is rethrown;
                    // otherwise a generic one reports the missing file.
                    if (!File.Exists(path))
                        throw new Exception("[Raw image] File doesnt exist");
                    else
                        throw e;
                }
            }

            try
            {
                var jpg = await ImageFile.FromStreamAsync(imageStream);
                // The extension is the detected format name in lower case, so a format named JPEG
                // gives ".jpeg".
                string path = pathService.GetParsedPath(jpg.Format.ToString().ToLower());
                // Parsing consumed the stream, so it is rewound before the EXIF write reads it
                // again.
                imageStream.Position = 0;
                return await SavePictureAddExifAsync(imageStream, path);
            }
            catch (Exception ex)
            {
                // Errors from the overload, including its TimeoutException, also end up wrapped
                // here.
                throw new InvalidOperationException("Unsupported image format or corrupted stream.", ex);
            }
        }

        /// <summary>
        /// Save image with EXIF at a specific path
        /// </summary>
        public async Task<FileInfo?> SavePictureAddExifAsync(Stream imageStream, string path)
        {
            // An empty path or an existing file gives null, with no write and no event.
            if (string.IsNullOrEmpty(path) || File.Exists(path))
                return null;

            Task task = Task.Run(async () =>
            {
                // The EXIF timestamp comes from the time source service, not from the file system
                // clock.
                await ExifService.WriteFileWithExifAsync(path, imageStream, timeSourceService.Now());
            });

            Task completed = await Task.WhenAny(task, Task.Delay(Timeout));
            if (completed == task)
            {
                // The stream is closed only when the write finished in time; after a timeout it
                // stays open for the background task.
                imageStream.Close();

                // A faulted write gives null instead of an exception, and no event is raised.
                if (task.Exception != null)
                    return null;

                if (File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);
                    PictureSaved?.Invoke(this, fileInfo);
                    return fileInfo;
                }
            }
            else
            {
                throw new TimeoutException($"Failed to write the file to storage:\n{path}");
            }

            return null;
        }

        /// <summary>
        /// Save image to auto-generated path
        /// </summary>
        public async Task<FileInfo?> SavePictureAsync(Stream imageStream)
        {
            // Every stream that is not TIFF-based gets the "jpeg" extension, whatever its actual
            // format.
            string fileExtension = "jpeg";
            if (IsDng(imageStream))
            {
                fileExtension = "dng";
            }

            string path = pathService.GetParsedPath(fileExtension);
            return await SavePictureAsync(imageStream, path);
        }

        /// <summary>
        /// Save image to specific path (auto-detect JPEG or DNG)
        /// </summary>
        public async Task<FileInfo?> SavePictureAsync(Stream imageStream, string path)
        {
            // Existing files are never overwritten; the caller gets null instead.
            if (string.IsNullOrEmpty(path) || File.Exists(path))
                return null;

            var file = new FileInfo(path);
            if (string.IsNullOrEmpty(path))
                return null;

            // Missing folders in the parsed path are created first, because the template may name
            // new date or channel folders.
            if (!file.Directory.Exists)
                file.Directory.Create();

            // The writer is chosen by extension and the check is case-sensitive: a path ending in
            // ".DNG" takes the JPEG route.
            if (path.EndsWith(".dng"))
            {
                await WriteDngAsync(imageStream, path);
            }
            else
            {
                await WriteJpgAsync(imageStream, path);
            }

            // The stream is closed in every case that reaches this point, so callers cannot reuse
            // it.
            imageStream.Close();

            // This check catches a DNG copy that failed quietly inside WriteDngAsync.
            if (!File.Exists(path))
                throw new Exception($"Failed to write the file to storage:\n{path}");

            PictureSaved?.Invoke(this, file);
            return file;
        }

        /// <summary>
        /// TIFF/DNG detection: little or big endian 42
        /// </summary>
        private bool IsDng(Stream stream)
        {
            // Reads the first four bytes: "II*\0" for little-endian or "MM\0*" for big-endian
            // TIFF, then rewinds the stream.
            if (stream == null || !stream.CanRead)
                return false;

            // Reads into a stack buffer, so no allocation is needed for the check. The stream must
            // be seekable for the rewind below. Any TIFF file passes, not only DNG.
            Span<byte> header = stackalloc byte[4];
            stream.Read(header);
            stream.Position = 0;

            return (header[0] == 0x49 && header[1] == 0x49 && header[2] == 0x2A && header[3] == 0x00) || // little
                   (header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] == 0x2A);   // big
        }
    }
}
