/*
 * Exposes observable lists of detected audio device names and cameras for binding.
 */
using System.Collections.ObjectModel;

namespace SymeBex.FenreRia.Interfaces;

public interface IInputDetector
{
    ObservableCollection<string> AudioDevices { get; }
    ObservableCollection<ViewModels.DetectedVideoVM> Cameras { get; }
}
