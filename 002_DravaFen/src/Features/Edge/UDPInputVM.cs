/*
 * Plays a UDP network stream through an MFileClass and shows it in a preview. Address and
 * Parameters are bindable, and StartCmd and StopCmd run the matching methods. Those methods work
 * on a thread-pool thread.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using MPLATFORMLib;
using SoldeNia.WPF.Shared.DebugLogging;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.DVR.Models;
using SymeBex.FenreRia.Models;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Edge
{
    public class UDPInputVM : ObservableObject
    {
        private readonly MFileClass file;
        private readonly SoldeNiaPreview preview;

        /// <summary>
        /// The default parameters go to FileNameSet together with the address.
        /// </summary>
        string address = string.Empty, parameters = "network.low_delay=true network.buffer_min=0 network.buffer_max=0";
        RelayCommand startCmd, stopCmd;

        [PreferredConstructor]
        public UDPInputVM(SoldeNiaPreview preview, MFileClass file, string defaultAddress = "udp://239.0.0.1:12345")
        {
            this.preview = preview;
            this.file = file;
            address = defaultAddress;
        }

        public string Address
        {
            get => address;
            set => Set(nameof(Address), ref address, value);
        }

        public string Parameters
        {
            get => parameters;
            set => Set(nameof(Parameters), ref parameters, value);
        }

        public RelayCommand StartCmd => startCmd
            ?? (startCmd = new RelayCommand(async () => await StartAsync()));

        public RelayCommand StopCmd => stopCmd
            ?? (stopCmd = new RelayCommand(async () => await StopAsync()));

        /// <summary>
        /// FileNameSet is outside the try, so an exception from it faults the returned task.
        /// Exceptions from starting playback or the preview are written to the console, and the
        /// task then completes normally.
        /// </summary>
        public Task StartAsync() => Task.Run(async () =>
        {
            file.FileNameSet(Address, Parameters);

            try
            {
                file.FilePlayStart();
                await preview.StartAsync(file);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return Task.CompletedTask;
        });

        public Task StopAsync() => Task.Run(() =>
        {
            // Only the file source is closed here.
            file.ObjectClose();
        });
    }
}
