/*
 * Wraps the Medialooks live capture object as a preview source. Device, line input and video
 * format choices go straight to the base class's DeviceSet and FormatVideo calls, and each
 * successful choice raises its own event. Video formats are listed by index with any entry
 * containing "Auto" left out, so FormatVideoSet has to map a position in that filtered list back
 * to a device index. Start and stop run on the thread pool and report the outcome through
 * IsStarted, which is null until the first attempt.
 */
using MPLATFORMLib;
using SymeBex.FenreRia.Enums;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    public class FenreRiaSource : MLiveClass, ILiveSource, IPreviewInput
    {
        /// <summary>
        /// Null until a start or stop completes; the setter raises IsStartedChanged only when the
        /// value actually changes.
        /// </summary>
        private bool? isStarted;

        public event EventHandler<string>? DeviceChanged;
        public event EventHandler<string>? FormatChanged;
        public event EventHandler<string>? InputChanged;
        public event EventHandler<bool?>? IsStartedChanged;

        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                if (isStarted == value)
                    return;

                isStarted = value;
                IsStartedChanged?.Invoke(this, isStarted);
            }
        }

        public void DeviceSet(DeviceTypes deviceType, string name)
        {
            // The enum name is lower-cased to form the device type string, so DeviceTypes.Video
            // becomes "video"; only a video device change raises DeviceChanged.
            DeviceSet(deviceType.ToString().ToLower(), name, string.Empty);

            if (deviceType == DeviceTypes.Video)
                DeviceChanged?.Invoke(this, name);
        }

        public void FormatVideoSet(string format)
        {
            var formats = GetVideoFormats();

            // With no selectable formats the call returns without changing anything or raising
            // FormatChanged.
            if (!formats.Any())
                return;

            var idx = formats.ToList().IndexOf(format);

            if (idx == -1)
                throw new ArgumentOutOfRangeException($"{format} doesn't exit");

            DeviceGet("video", out var device, out _, out _);

            // idx is a position in the filtered list; for devices whose name contains "decklink"
            // in any case it is moved up by one before the lookup, e.g. the third listed format
            // (idx 2) is read from device index 3.
            if (device.IndexOf("decklink", StringComparison.OrdinalIgnoreCase) >= 0)
                idx += 1;

            // The properties found at that index are written back as the input format, then
            // FormatChanged reports the name the caller passed.
            FormatVideoGetByIndex(eMFormatType.eMFT_Input, idx, out var props, out _);
            FormatVideoSet(eMFormatType.eMFT_Input, ref props);

            FormatChanged?.Invoke(this, format);
        }

        public IEnumerable<string> GetAudioInputs() => GetInputs("audio");

        public string GetDevice()
        {
            DeviceGet("video", out var device, out _, out _);

            return device;
        }

        public IEnumerable<string> GetExternalAudioInputs() => GetInputs("ext_audio");

        public string GetFormat()
        {
            var format = "";
            FormatVideoGet(eMFormatType.eMFT_Input, out _, out _, out format);

            return format;
        }

        public string GetInput()
        {
            DeviceGet("video::line-in", out var input, out _, out _);

            return input;
        }

        public IMObject GetMObject() => this;

        public Size GetResolution()
        {
            FormatVideoGet(eMFormatType.eMFT_Input, out var props, out _, out _);

            return new Size(props.nWidth, props.nHeight);
        }

        public IEnumerable<string> GetVideoFormats()
        {
            FormatVideoGetCount(eMFormatType.eMFT_Input, out int count);

            for (int i = 0; i < count; i++)
            {
                FormatVideoGetByIndex(eMFormatType.eMFT_Input, i, out _, out var format);

                // Skipping names that contain "Auto" means the sequence can be shorter than count
                // and its positions can differ from device indexes.
                if (format.Contains("Auto")) 
                    continue;

                yield return format;
            }
        }

        /// <summary>
        /// Picks the external audio device with its gain (see MLive).
        /// </summary>
        public void SetAudioDevice(string device, int gain) => Extensions.MLive.SetAudioDevice(this, device, gain);

        public void SetAudioGain(int gain) => Extensions.MLive.SetAudioGain(this, gain);

        public void InputSet(string name)
        {
            DeviceSet("video::line-in", name, string.Empty);

            InputChanged?.Invoke(this, name);
        }

        public Task StartAsync()
        {
            // Any exception from ObjectStart is swallowed and becomes IsStarted = false, so a
            // failed start does not fault the returned task.
            return Task.Run(() =>
            {
                try
                {
                    ObjectStart(null);
                }
                catch
                {
                    IsStarted = false;

                    return;
                }

                IsStarted = true;
            });
        }

        public Task StopAsync()
        {
            return Task.Run(() =>
            {
                ObjectClose();
                IsStarted = false;
            });
        }

        /// <summary>
        /// Returns an empty sequence when the device count cannot be read and an empty array when
        /// it is zero; otherwise one name per index, in device order.
        /// </summary>
        private IEnumerable<string> GetInputs(string inputType)
        {
            int count;

            try
            {
                DeviceGetCount(0, inputType, out count);
            }
            catch
            {
                return Enumerable.Empty<string>();
            }

            var inputDevs = Array.Empty<string>();

            if (count > 0)
            {
                inputDevs = new string[count];

                for (int i = 0; i < count; i++)
                {
                    DeviceGetByIndex(0, inputType, i, out var device, out _);
                    inputDevs[i] = device;
                }
            }

            return inputDevs;
        }
    }
}
