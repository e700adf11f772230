namespace SoldeNia.WPF.Shared.AudioInput
{
    /// <summary>
    /// The audio input chosen for all channels; the audio input view model writes it and the video
    /// inputs follow it.
    /// </summary>
    public class AudioInputState : IReadOnlyAudioInputState
    {
        private int gain;

        public event EventHandler<int> GainChanged;

        public string DeviceName { get; set; }

        /// <summary>
        /// GainChanged is raised only when the value changes.
        /// </summary>
        public int Gain
        {
            get => gain;
            set
            {
                if (gain == value) return;
                gain = value;
                GainChanged?.Invoke(this, value);
            }
        }

        public bool IsInitialized { get; set; }
    }
}
