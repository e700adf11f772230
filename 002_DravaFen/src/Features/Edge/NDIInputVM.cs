/*
 * Drives an NDI receiver and shows it in a preview. The constructor selects the NDI Receiver video
 * device. RefreshCmd fills Sources with the receiver's inputs. StartCmd opens SelectedSource and
 * attaches the preview to the input, and StopCmd closes both.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SoldeNia.WPF.Shared.Extensions;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Models;
using SoldeNia.WPF.Shared.EventLogs;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    public class NDIInputVM : ObservableObject
    {
        readonly MLiveClass input;
        readonly SoldeNiaPreview preview;

        RelayCommand refreshCmd;
        string selectedSource;
        RelayCommand startCmd;
        RelayCommand stopCmd;

        /// <summary>
        /// Cleared and refilled by RefreshCmd, and the selected entry is expected in
        /// SelectedSource.
        /// </summary>
        public ObservableCollection<string> Sources { get; } = [];

        public NDIInputVM(SoldeNiaPreview preview, MLiveClass input)
        {
            this.preview = preview;
            this.input = input;

            // The capture devices are queried before the NDI device is selected.
            input.GetCaptureDevices();
            input.DeviceSet("video", "NDI Receiver", string.Empty);
        }

        public RelayCommand RefreshCmd => refreshCmd ?? (refreshCmd = new RelayCommand(() =>
        {
            // Clear then AddRange replaces the whole list, so a refresh drops sources that are no
            // longer reported.
            Sources.Clear();
            Sources.AddRange(input.GetVideoInputs());
        }));

        public string SelectedSource
        {
            get => selectedSource;
            set => Set(nameof(SelectedSource), ref selectedSource, value);
        }

        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(async () =>
        {
            // Logged here: rethrown from the async void command it would end the program.
            try
            {
                await StartAsync();
            }
            catch (Exception ex)
            {
                EventLogService.WriteEntry(nameof(NDIInputVM), $"NDI input failed to start.\n{ex}", EventLogEntryType.Error, 1);
            }
        }));

        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(() => StopAsync()));

        /// <summary>
        /// There is no await inside, so the body runs synchronously and any exception is stored in
        /// the returned Task, which StartCmd's await rethrows into its catch.
        /// </summary>
        public async Task StartAsync()
        {
            input.SetInput(SelectedSource);

            // The input is started before the preview is given it as a source.
            input.ObjectStart(null);
            preview.ObjectStart(input);
        }

        public async Task StopAsync()
        {
            // The input is closed first, then the preview.
            input.ObjectClose();
            preview.ObjectClose();
        }
    }
}
