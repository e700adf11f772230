using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using SoldeNia.WPF.Shared.Abstractions;
using SymeBex.FenreRia.Services;
using SymeBex.Overlay.ViewModels;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Chooses where a channel's recordings and stills go: onto the camera's own storage
    /// (IsInternal), or to this computer. Switching moves both the recorder and the still taker,
    /// and on the camera side reloads the camera's file name templates.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class RayfinStorageService : ObservableObject, ISetting, IId
    {
        private readonly PictureSourceSelectionService pictureTaker;
        private readonly RayfinFileService rayfinFileService;
        private readonly RecordingSelectionService recordingSelectionService;
        private bool isInternal;
        private RelayCommand<bool> setStorageCmd;

        /// <summary>
        /// Used when deserializing; such an instance only carries IsInternal to ApplySettingsAsync.
        /// </summary>
        [JsonConstructor]
        public RayfinStorageService(int id)
        {
            Id = id;
        }

        [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
        public RayfinStorageService(RestHelper restHelper, PictureSourceSelectionService pictureTaker, RecordingSelectionService recordingSelectionService, SoldeNiaOverlayVM overlaySource, InputMonitorService inputMonitorService, RayfinFileService rayfinFileService, int id)
        {
            Id = id;
            this.pictureTaker = pictureTaker;
            this.recordingSelectionService = recordingSelectionService;
            this.rayfinFileService = rayfinFileService;
        }

        public int Id { get; set; }

        public bool IsInternal
        {
            get => isInternal;
            set
            {
                if (!Set(ref isInternal, value) || recordingSelectionService == null)
                    return;
                recordingSelectionService.UseRayfin = value;
                pictureTaker.SelectedPictureTaker = value
                    ? pictureTaker.PictureTakers.First(p => p is RayfinInternalStillService)
                    : pictureTaker.PictureTakers.First(p => p is RayfinStillService);
                if (value)
                    _ = rayfinFileService.LoadSettings();
            }
        }

        [JsonIgnore]
        public RelayCommand<bool> SetStorageCmd => setStorageCmd ?? (setStorageCmd = new RelayCommand<bool>(e => IsInternal = e));

        public Task ApplySettingsAsync(object clone)
        {
            IsInternal = ((RayfinStorageService)clone).IsInternal;
            return Task.CompletedTask;
        }
    }
}
