/*
 * Writes the preview's current source to a UDP address through an MWriterClass. The address and
 * the writer parameters are bindable strings, passed as they stand to WriterNameSet. Start and
 * stop both run on a thread-pool thread.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using MPLATFORMLib;
using SymeBex.FenreRia.Models;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    public class UDPOutputVM : ObservableObject
    {
        readonly SoldeNiaPreview preview;
        readonly MWriterClass writer;

        string address = string.Empty, parameters = string.Empty;
        RelayCommand startCmd, stopCmd;

        [PreferredConstructor]
        public UDPOutputVM(SoldeNiaPreview preview, MWriterClass writer,
            string defaultAddress = "udp://239.0.0.1:12345",
            string defaultParameters = "format='mpegts' protocol='udp://' video::codec='n265' video::b='1M' audio::codec='null'")
        {
            this.preview = preview;
            this.writer = writer;

            address = defaultAddress;
            parameters = defaultParameters;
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
            ?? (startCmd = new RelayCommand(async() => await StartAsync()));

        public RelayCommand StopCmd => stopCmd
            ?? (stopCmd = new RelayCommand(async () => await StopAsync()));

        /// <summary>
        /// The writer's target and parameters are set before ObjectStart. Values changed after the
        /// start take effect only on the next start.
        /// </summary>
        public Task StartAsync() => Task.Run(() =>
        {
            writer.WriterNameSet(Address, Parameters);
            writer.ObjectStart(preview.GetSource());
        });

        /// <summary>
        /// Only the writer is closed, and the preview keeps running.
        /// </summary>
        public Task StopAsync() => Task.Run(() =>
        {
            writer.ObjectClose();
        });
    }
}
