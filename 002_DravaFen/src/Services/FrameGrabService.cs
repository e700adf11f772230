using SoldeNia.Core.Enums;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using DravaFen.API.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Services
{
    /// <summary>
    /// Takes stills from one channel's preview, as JPEG or PNG (IsJpeg, kept in the settings).
    /// </summary>
    public class FrameGrabService : IAsyncPictureTaker, ISetting, IId
    {
        [JsonConstructor]
        public FrameGrabService(int id)
        {
            Id = id;
        }

        public FrameGrabService(PreviewVM preview, int id)
            : this(id)
        {
            Preview = preview;
        }

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsJpeg { get; set; } = true;

        [JsonIgnore]
        public PreviewVM Preview { get; }

        public Task ApplySettingsAsync(object clone)
        {
            IsJpeg = ((FrameGrabService)clone).IsJpeg;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The stream holds the grabbed frame; the flag is false, as a grabbed frame carries no
        /// EXIF yet.
        /// </summary>
        public async Task<(Stream, bool)> TakePictureAsync()
        {
            byte[] bytes = await Preview.TakeFramegrabAsync(IsJpeg ? ImageFileTypes.Jpg : ImageFileTypes.Png);
            return (new MemoryStream(bytes), false);
        }
    }
}
