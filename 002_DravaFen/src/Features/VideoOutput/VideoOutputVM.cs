/*
 * Persisted setting for one video output device: it stores the chosen device name, the chosen
 * video format and whether output was running, and drives an MPlatform renderer from the preview's
 * source. Start sets the source's output format unless Custom is chosen, then points the renderer
 * at the device and starts it; Stop closes the renderer. Each time the preview reports it has
 * started, the source's input format is read into InputFormat. After a load, ApplySettingsAsync
 * copies the saved values from a data-only clone and restarts output if it was running.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Graph;
using MPLATFORMLib;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.VideoOutput
{
	[Obfuscation(Exclude = true)]
	public class VideoOutputVM : ObservableObject, ISetting, IId
    {
        private readonly IDialogService dialogService;
        private readonly SoldeNiaPreview preview;
        private readonly MRendererClass renderer;
        private eMVideoFormat inputFormat, videoFormat;
        private bool isStarted;
        private string output;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public RelayCommand StartCmd => this.startCmd ??= new RelayCommand(Start, () => true);

        [JsonIgnore]
        public RelayCommand StopCmd => this.stopCmd ??= new RelayCommand(Stop, () => true);

        /// <summary>
        /// Used for deserialization; it sets only Id. The renderer, preview and dialog service that
        /// Start and Stop use are set only by the other constructor, so an instance made here just
        /// carries data.
        /// </summary>
        [JsonConstructor]
        public VideoOutputVM(int id)
        {
            Id = id;
        }

        public VideoOutputVM(IEnumerable<string> outputs, int id, MRendererClass renderer, SoldeNiaPreview preview, IDialogService dialogService) : this(id)
        {
            Outputs = outputs;
            this.renderer = renderer;
            this.preview = preview;
            this.dialogService = dialogService;
            // Offers every member of the enum, Custom included.
            VideoFormats = Enum.GetValues<eMVideoFormat>();
            preview.IsStartedChanged += Preview_IsStartedChanged;
        }

        public eMVideoFormat InputFormat
        {
            get => this.inputFormat;
            private set => this.Set(ref inputFormat, value);
        }

        public bool IsStarted { get => this.isStarted; set => Set(ref this.isStarted, value); }

        public string Output
        {
            get => this.output;
            set => Set(ref this.output, value);
        }

        [JsonIgnore]
        public IEnumerable<string> Outputs { get; }

        public eMVideoFormat VideoFormat { get => this.videoFormat; set => this.Set(ref videoFormat, value); }

        [JsonIgnore]
        public IEnumerable<eMVideoFormat> VideoFormats { get; }

        public Task ApplySettingsAsync(object clone)
        {
            var vm = clone as VideoOutputVM;
            this.VideoFormat = vm.VideoFormat;
            this.Output = vm.Output;
            // A saved IsStarted of true restarts output, but false does not stop output that is
            // already running.
            if(vm.IsStarted)
            {
                this.Start();
            }
            return Task.CompletedTask;
        }

        public void Start()
        {
            if (string.IsNullOrWhiteSpace(Output)) return;
            // The device name is the output name with each " Output" removed; for example, "Card 1
            // Output" becomes "Card 1".
            var deviceName = Output.Replace(" Output", string.Empty);

            IMFormat format = preview.GetSource() as IMFormat;
            // Custom leaves the source's output format as it is, which VideoFormatConverter shows
            // as Auto.
            if (VideoFormat != eMVideoFormat.eMVF_Custom)
            {
                M_VID_PROPS props = new()
                {
                    eVideoFormat = VideoFormat
                };
                format.FormatVideoSet(eMFormatType.eMFT_Output, ref props);
            }
            // IsStarted becomes true only if all three renderer calls return. Any exception shows
            // a dialog and leaves IsStarted as it was; the format call above is outside this try.
            try
            {
                renderer.PropsSet("rate-control", "true");
                renderer.DeviceSet("renderer", deviceName, string.Empty);
                renderer.ObjectStart(format);
                IsStarted = true;
            }
            catch
            {
                dialogService.Show($"There was an error outputting to {Output}. Is the device already in use?", "SoldeNia", System.Windows.MessageBoxButton.OK);
            }
        }

        public void Stop()
        {
            renderer.ObjectClose();
            IsStarted = false;
        }

        private void Preview_IsStartedChanged(object sender, bool? e)
        {
            // A null or false value is ignored, so the input format is read only once the preview
            // has actually started.
            if (e.GetValueOrDefault() != true) return;

            SetInputFormat(preview);
        }

        private void SetInputFormat(SoldeNiaPreview preview)
        {
            var format = preview.GetSource() as IMFormat;
            format.FormatVideoGet(eMFormatType.eMFT_Input, out M_VID_PROPS props, out _, out _);
            InputFormat = props.eVideoFormat;
        }
    }
}
