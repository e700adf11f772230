/*
 * Lists the external audio input devices that a FenreRia source reports and sends the chosen one
 * back to it. PopulateInputs asks for the count, reads each name by index into an array on the
 * calling thread, and then adds the names to AudioInputs through the dispatcher. Setting
 * AudioInput calls DeviceSet only when the value actually changes.
 */
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SymeBex.FenreRia.Models;
using System.Collections.ObjectModel;

namespace SymeBex.FenreRia.ViewModels
{
    public class AudioVM : ObservableObject
    {
        readonly IDispatcher dispatcher;
        readonly FenreRiaSource live;
        string audioInput = default!;

        public ObservableCollection<string> AudioInputs { get; } = new ObservableCollection<string>();

        public AudioVM(FenreRiaSource live, IDispatcher dispatcher)
        {
            this.live = live;
            this.dispatcher = dispatcher;
        }

        public string AudioInput
        {
            get { return audioInput; }
            set
            {
                // Set returns false when the new value equals the current one, so selecting the
                // same device again sends nothing to the source.
                if (Set(ref audioInput, value))
                {
                    live.DeviceSet("ext_audio", value, string.Empty);
                }
            }
        }

        public void PopulateInputs()
        {
            live.DeviceGetCount(0, "ext_audio", out int count);

            string[] deviceArray = Array.Empty<string>();
            string deviceName = default!;
            string description = default!;

            // If the count is zero or less, the array stays empty and nothing is added.
            if (count > 0)
            {
                deviceArray = new string[count];

                for (int i = 0; i < count; i++)
                {
                    live.DeviceGetByIndex(0, "ext_audio", i, out deviceName, out description);
                    deviceArray[i] = deviceName;
                }
            }

            // Only the change to AudioInputs goes through the dispatcher. The names are appended
            // to whatever the collection already holds, and nothing is cleared first.
            dispatcher.Invoke(() =>
            {
                AudioInputs.AddRange(deviceArray);
            });
        }
    }
}
