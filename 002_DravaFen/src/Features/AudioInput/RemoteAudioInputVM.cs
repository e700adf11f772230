/*
 * Wraps an audio file input: IsStarted queries the input's state on each read and is true only
 * while it plays, and OpenCmd points the input at a local UDP address.
 */
using GalaSoft.MvvmLight.Command;
using MPLATFORMLib;

namespace DravaFen.Features.AudioInput;

public class RemoteAudioInputVM(MFileClass audioInput)
{
    public MFileClass AudioInput { get; } = audioInput;

    public bool IsStarted
    {
        get
        {
            AudioInput.ObjectStateGet(out eMState state);
            return state == eMState.M_PLAY;
        }
    }

    RelayCommand? openCmd;
    public RelayCommand OpenCmd => openCmd ??= new RelayCommand(() =>
    {
        AudioInput.FileNameSet("udp://127.0.0.1:55555", "network.low_delay=true");
    }, false);
}
