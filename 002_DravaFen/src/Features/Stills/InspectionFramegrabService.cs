/*
 * Gives the inspection API one entry point for framegrabs by passing path settings through to
 * PicturePathVM and capture requests to PictureTakingVM. It also re-raises PictureTakingVM's
 * FramegrabTaken event with the same sender and argument.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DravaFen.API.Interfaces;

namespace DravaFen.Features.Stills
{
    public class InspectionFramegrabService : IInspectionFramegrabService
    {
        private readonly PicturePathVM picturePath;
        private readonly PictureTakingVM pictureTakingVM;

        public InspectionFramegrabService(PicturePathVM picturePath, PictureTakingVM pictureTakingVM)
        {
            this.picturePath = picturePath;
            this.pictureTakingVM = pictureTakingVM;
            pictureTakingVM.FramegrabTaken += (s, e) => FramegrabTaken?.Invoke(s, e);
        }

        public event EventHandler<string>? FramegrabTaken;

        /// <summary>
        /// These properties store nothing here; reads and writes go straight to the shared
        /// PicturePathVM.
        /// </summary>
        public DirectoryInfo? Directory { get => picturePath.BaseDirectory; set => picturePath.BaseDirectory = value; }
        public string? DirectoryTemplate { get => picturePath.DirectoryTemplate; set => picturePath.DirectoryTemplate = value; }
        public string? FilenameTemplate { get => picturePath.FilenameTemplate; set => picturePath.FilenameTemplate = value; }

        public string GetFileExtension()
        {
            return "jpg";
        }

        public string GetFullPathTemplate()
        {
            // Slashes are trimmed because Path.Combine drops earlier segments when a later one is
            // rooted. For example, "C:\Pics", "\${channelname}\" and "${HH}" give
            // "C:\Pics\${channelname}\${HH}".
            return Path.Combine(Directory?.
                FullName ?? string.Empty, DirectoryTemplate?.Trim('/', '\\') ?? string.Empty, FilenameTemplate?.Trim('/', '\\') ?? string.Empty);
        }

        public async Task<bool> TakeFramegrabAsync()
        {
            // Any failure is reported as false, without the exception.
            try
            {
                await pictureTakingVM.TakePictureAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task TakePicture(string path)
        {
            // Unlike TakeFramegrabAsync, exceptions reach the caller here.
            await pictureTakingVM.TakePictureAsync(path);
        }
    }
}
