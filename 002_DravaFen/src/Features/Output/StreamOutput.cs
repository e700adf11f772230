/*
 * Combines a set of stream outputs with a chosen input and output, exposing the selection and a
 * single started flag with change events. Each output's IsStartedChanged is copied into IsStarted,
 * so the flag follows whichever output reported last, and its event fires only on a real change.
 * StartAsync first stops every output that reports started, then starts the selected output with
 * the selected input. StopAsync stops only the selected output.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DravaFen.Features.Output
{
    public class StreamOutput : IStreamConfiguration
    {
        private bool isStarted;

        private object selectedInput;

        private IStreamOutput selectedOutput;

        public StreamOutput(IEnumerable<IStreamOutput> outputs, IEnumerable<object> inputs)
        {
            Outputs = outputs;
            Inputs = inputs;

            foreach (var item in outputs)
            {
                item.IsStartedChanged += this.Item_IsStartedChanged;
            }
        }

        public event EventHandler<bool> IsStartedChanged;

        public event EventHandler<object> SelectedInputChanged;

        public event EventHandler<IStreamOutput> SelectedOutputChanged;

        /// <summary>
        /// JsonIgnore keeps these option lists out of serialized settings; Resolutions is virtual
        /// so a subclass can offer its own list.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<int> BitRates { get; } = new[] { 5120, 4096, 2048, 1024, 768, 512, 256, 128, 64, 32, 16 };

        [JsonIgnore]
        public IEnumerable<double> FrameRates { get; } = new[] { 0d, 30d, 29.97, 20d, 15d, 5d };

        [JsonIgnore]
        public virtual IEnumerable<Size> Resolutions { get; } = new[]
        {
            default(Size),
            new Size(1920, 1080),
            new Size(1280, 720),
            new Size(720, 480),
            new Size(320, 240),
        };

        public IEnumerable<object> Inputs { get; }

        public bool IsStarted
        {
            get => this.isStarted;

            private set
            {
                if (this.isStarted == value)
                {
                    return;
                }

                this.isStarted = value;
                this.IsStartedChanged?.Invoke(this, value);
            }
        }

        public IEnumerable<IStreamOutput> Outputs { get; }

        /// <summary>
        /// Compared by reference, so assigning a different boxed copy of an equal value, such as
        /// two separately boxed 5s, still raises SelectedInputChanged.
        /// </summary>
        public object SelectedInput
        {
            get => this.selectedInput;
            set
            {
                if (this.selectedInput == value)
                {
                    return;
                }

                this.selectedInput = value;
                this.SelectedInputChanged?.Invoke(this, value);
            }
        }

        public IStreamOutput SelectedOutput
        {
            get => this.selectedOutput;
            set
            {
                if (this.selectedOutput == value)
                {
                    return;
                }

                this.selectedOutput = value;
                this.SelectedOutputChanged?.Invoke(this, value);
            }
        }

        public async Task StartAsync()
        {
            // Stops every started output, including the selected one, so a restart begins from a
            // stopped state.
            foreach (var item in this.Outputs.Where(o => o.IsStarted))
            {
                await item.StopAsync();
            }

            // With no selected output, the call only stops what was running.
            if (this.SelectedOutput != null)
            {
                await this.SelectedOutput.StartAsync(this.SelectedInput);
            }
        }

        public async Task StopAsync()
        {
            if (this.SelectedOutput != null)
            {
                await this.SelectedOutput.StopAsync();
            }
        }

        /// <summary>
        /// The sender is ignored: when output A reports stopped while B still runs, IsStarted
        /// becomes false.
        /// </summary>
        private void Item_IsStartedChanged(object sender, bool e)
        {
            this.IsStarted = e;
        }
    }
}
