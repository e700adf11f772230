using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using DravaFen.Features.Grid;
using DravaFen.Features.Recording;
using SymeBex.DVR.Features.Encoding;
using SymeBex.FenreRia.ViewModels;
using System.Reflection;
using System.Text.Json.Serialization;

namespace DravaFen.ViewModels
{
    /// <summary>
    /// Settings that concern the whole program rather than one channel: the layout (grid or one
    /// channel), whether the must-stream message shows, and how a Rayfin's contents are browsed.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class GlobalSettingsVM : ObservableObject, ISetting
    {
        private readonly int numberOfChannels;
        private bool isGridLayout;
        private bool? rayfinBrowseContentsWeb;
        private bool showMustStreamMessage;
        private RelayCommand toGridModeCmd;

        [JsonConstructor]
        public GlobalSettingsVM() { }

        [PreferredConstructor]
        public GlobalSettingsVM(
            PresentationInputVM[] presentationInputs,
            SoldeNiaMultiStreamingVM[] streamingVMs,
            SoldeNiaWriter[] writers,
            PreviewVM[] previews,
            SoldeNiaRecorder[] recorders,
            GridVM gridVM,
            IDispatcher dispatcher,
            int numberOfChannels)
        {
            this.numberOfChannels = numberOfChannels;
        }

        /// <summary>
        /// True while the grid of all channels is shown instead of one channel.
        /// </summary>
        [JsonIgnore]
        public bool IsGridLayout
        {
            get => isGridLayout;
            set => Set(ref isGridLayout, value);
        }

        /// <summary>
        /// Null until the user has been asked once; then whether the web interface is used.
        /// </summary>
        public bool? RayfinBrowseContentsWeb
        {
            get => rayfinBrowseContentsWeb;
            set => Set(ref rayfinBrowseContentsWeb, value);
        }

        [JsonIgnore]
        public bool ShowMustStreamMessage
        {
            get => showMustStreamMessage;
            set => Set(ref showMustStreamMessage, value);
        }

        /// <summary>
        /// Shows the grid; only a program with more than one channel has one.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ToGridModeCmd => toGridModeCmd ??= new RelayCommand(() => IsGridLayout = true, () => numberOfChannels > 1);

        public async Task ApplySettingsAsync(object clone)
        {
            RayfinBrowseContentsWeb = ((GlobalSettingsVM)clone).RayfinBrowseContentsWeb;
        }
    }
}
