/*
 * Selects an audio device with a gain, or changes the gain alone.
 */
namespace SymeBex.FenreRia.Models;

public interface IAudioInput
{
    void SetAudioDevice(string device, int gain);
    void SetAudioGain(int gain);
}
