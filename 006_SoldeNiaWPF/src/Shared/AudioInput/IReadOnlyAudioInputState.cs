namespace SoldeNia.WPF.Shared.AudioInput
{
    /// <summary>
    /// The audio input chosen for all channels, as the inputs read it.
    /// </summary>
    public interface IReadOnlyAudioInputState
    {
        event EventHandler<int> GainChanged;

        string DeviceName { get; }

        int Gain { get; }

        bool IsInitialized { get; }
    }
}
