/*
 * WPF view-model over a StreamOutput that mirrors its started flag and selected output and offers
 * start and stop commands.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace DravaFen.Features.Output
{
    public class StreamOutputVM : ObservableObject
    {
        private readonly StreamOutput streamOutput;
        private bool isStarted;
        private object selectedOutput;
        private RelayCommand startCmd;

        private RelayCommand stopCmd;

        public StreamOutputVM(StreamOutput streamOutput)
        {
            this.streamOutput = streamOutput;
            this.streamOutput.SelectedOutputChanged += this.StreamOutput_SelectedOutputChanged;
            this.Outputs = streamOutput.Outputs;
            this.Inputs = streamOutput.Inputs;
            this.streamOutput.IsStartedChanged += this.StreamOutput_IsStartedChanged;
        }

        public IEnumerable<object> Inputs { get; }

        public bool IsStarted
        {
            get => this.isStarted;
            private set => this.Set(ref this.isStarted, value);
        }

        public IEnumerable<object> Outputs { get; }

        /// <summary>
        /// Selection syncs both ways. Setting it here pushes the value to the model as
        /// IStreamOutput, and anything else is sent as null. The model's change event then calls
        /// this setter again with the same value, and the model's equality check stops the loop.
        /// </summary>
        public object SelectedOutput
        {
            get => this.selectedOutput;
            set
            {
                this.Set(ref this.selectedOutput, value);
                this.streamOutput.SelectedOutput = value as IStreamOutput;
            }
        }

        /// <summary>
        /// Created on first access; each command just forwards to the model's start or stop.
        /// </summary>
        public RelayCommand StartCmd => this.startCmd ?? (this.startCmd = new RelayCommand(
                                             async () => await this.streamOutput.StartAsync(),
                                             false));

        public RelayCommand StopCmd => this.stopCmd ?? (this.stopCmd = new RelayCommand(
                                            async () => await this.streamOutput.StopAsync(),
                                            false));

        /// <summary>
        /// Runs on whichever thread the model raises IsStartedChanged from.
        /// </summary>
        private void StreamOutput_IsStartedChanged(object sender, bool e)
        {
            this.IsStarted = e;
        }

        private void StreamOutput_SelectedOutputChanged(object sender, object e)
        {
            this.SelectedOutput = e;
        }
    }
}
