/*
 * Wraps a Medialooks network audio input and a file writer for the inspector. OpenAudioStream
 * restarts the input on a given address, and IsConnected and IsRecording report whether the input
 * or the writer is in the running state. SetDirectory builds the output path from the current
 * time. When the input raises an event whose parameter is "close", StopRecording closes and
 * releases the writer. After that the field stays null, so IsRecording returns false and Split
 * does nothing.
 */
using System;
using System.Runtime.InteropServices;

using GalaSoft.MvvmLight.CommandWpf;

using MPLATFORMLib;

using SoldeNia.WPF.Shared.TimeSource;
using SymeBex.FenreRia.Models;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoldeNia.WPF.Shared.Medialooks;

namespace DravaFen.Features.Inspector
{
    public class InspectorAudioService
    {
        private readonly ITimeSourceService timeSource;
        private MWriterClass audioWriter;
        private RelayCommand<bool> toggleSaveCmd;

        /// <summary>
        /// The audio input is a link, so the remote audio API can start it on an address.
        /// </summary>
        public InspectorAudioService(ITimeSourceService timeSource)
        {
            this.timeSource = timeSource;
            AudioInput = new MPLink();
            AudioInput.OnEvent += AudioInput_OnEventSafe;
            audioWriter = new MWriterClass();
            audioWriter.OnEvent += AudioWriter_OnEventSafe;
        }

        public MFileClass AudioInput { get; }

        public string Path { get; private set; }

        public bool SaveAsSeparateFile { get; set; }

        [JsonIgnore]
        public RelayCommand<bool> ToggleSaveCmd =>
            this.toggleSaveCmd ??= @toggleSaveCmd = new RelayCommand<bool>(v => SaveAsSeparateFile = v);

        public bool IsConnected()
        {
            this.AudioInput.FileStateGet(out var state, out var bitrate);
            return state == eMState.eMS_Running;
        }

        public bool IsRecording()
        {
            if (this.audioWriter == null)
            {
                return false;
            }

            this.audioWriter.ObjectStateGet(out var state);
            return state == eMState.eMS_Running;
        }

        public void OpenAudioStream(string address)
        {
            // Playback is stopped first so the new address replaces any stream already open; the
            // option string turns on low-delay network reading.
            AudioInput.FilePlayStop(0);
            AudioInput.FileNameSet(address, "network.low_delay=true");
            AudioInput.FilePlayStart();
        }

        public void SetDirectory(string directory)
        {
            // For example, directory C:\rec at 14:05:09 gives C:\rec\140509.mp3, so the same
            // second on different days yields the same name.
            SetPath(() => $@"{directory}\{timeSource.Now():HHmmss}.mp3");
        }

        public void SetPath(Func<string> path)
        {
            // The delegate runs once here, so Path keeps this value until the next call.
            var newPath = path.Invoke();
            this.Path = newPath;
        }

        public void Split(string path)
        {
            audioWriter?.WriterNameSet(path, string.Empty);
        }

        public void StopRecording()
        {
            this.audioWriter?.ObjectClose();
            // Only the constructor creates a writer, so once it is released here recording cannot
            // restart in this instance.
            if (this.audioWriter != null)
            {
                MedialooksFrameConverter.ReleaseComObj(audioWriter);
                this.audioWriter = null;
            }
        }

        private void AudioInput_OnEventSafe(
            string bsChannelID,
            string bsEventName,
            string bsEventParam,
            object pEventObject)
        {
            // The check is on the event parameter, not on the event name.
            if (bsEventParam == "close")
            {
                StopRecording();
            }

            // The COM object passed with each event is released here so that the handler keeps no
            // reference to it.
            if (pEventObject != null)
            {
                MedialooksFrameConverter.ReleaseComObj(pEventObject);
            }
        }

        private void AudioWriter_OnEventSafe(
            string bsChannelID,
            string bsEventName,
            string bsEventParam,
            object pEventObject)
        {
            if (pEventObject != null)
            {
                MedialooksFrameConverter.ReleaseComObj(pEventObject);
            }
        }
    }
}
