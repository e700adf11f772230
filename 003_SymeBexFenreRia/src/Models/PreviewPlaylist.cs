/*
 * Wraps the Medialooks playlist object as a preview input: playback starts and stops on the thread
 * pool and IsStarted, null until the first call, reports the new state. Unlike the live source,
 * its resolution is read from the output format.
 */
using MPLATFORMLib;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    public class PreviewPlaylist : MPlaylistClass, IPreviewInput
    {
        private bool? isStarted;

        public event EventHandler<bool?>? IsStartedChanged;

        public bool? IsStarted
        {
            get => isStarted;
            // Private, so only StartAsync and StopAsync change the state; the event fires only on
            // a real change.
            private set
            {
                if (isStarted == value)
                    return;

                isStarted = value;
                IsStartedChanged?.Invoke(this, value);
            }
        }

        public IMObject GetMObject() => this;

        public Size GetResolution()
        {
            FormatVideoGet(eMFormatType.eMFT_Output, out var props, out _, out _);

            return new Size(props.nWidth, props.nHeight);
        }

        public Task StartAsync()
        {
            return Task.Run(() => 
            { 
                FilePlayStart();
                IsStarted = true;
            });
        }

        public Task StopAsync()
        {
            return Task.Run(() => 
            { 
                FilePlayStop(0);
                IsStarted = false;
            });
        }
    }
}
