/*
 * Starts an external mplayer process that reads video from a named pipe and draws it into a given
 * window, and kills that process on request. IsStarted tracks whether a process was launched and
 * raises IsStartedChanged whenever it flips.
 */
using System;
using System.Diagnostics;

namespace SoldeNia.Core.Desktop.Models {

    /// <summary>
    /// support functions for adding an mPlayer piped stream to a UI
    /// </summary>
    public class MPlayer {
        private static readonly string MPlayerPath = @"C:\Users\operator\Downloads\mplayer-svn-38017\mplayer-svn-38017\mplayer.exe";
        private bool isStarted = false;
        private Process mPlayer = null;

        public bool IsStarted {
            get { return isStarted; }
            set {
                // Equal values return early, so the event fires only on a change.
                if ( isStarted == value ) return;
                isStarted = value;
                IsStartedChanged?.Invoke( this, isStarted );
            }
        }

        public void StartPipe( string pipeName, int panelHandle ) {

            // A running player is stopped first, so mPlayer holds only one process at a time.
            if ( IsStarted ) {
                Stop();
            }
            string command = "";
            
            mPlayer = new Process();
            mPlayer.StartInfo.UseShellExecute = false;
            mPlayer.StartInfo.RedirectStandardInput = true;
            mPlayer.StartInfo.FileName = MPlayerPath;
            mPlayer.StartInfo.CreateNoWindow = true;
            // Quotes are stripped so the name stays inside the quoted Windows pipe path
            // \\.\pipe\<name>; a null name leaves the name part empty.
            command = "\"\\\\.\\pipe\\" + pipeName?.Replace("\"", "") + "\" -demuxer +h264es -fps 120 -nosound -cache 512";
            command += " -nofs -noquiet -identify -slave ";
            command += " -nomouseinput -sub-fuzziness 1 ";
            // -wid passes the panel handle so that the video is drawn inside that window.
            command += " -vo direct3d, -ao dsound -wid ";
            command += panelHandle.ToString();
            mPlayer.StartInfo.Arguments = command;
            mPlayer.Start();
            IsStarted = true;
        }

        public void Stop() {
            // Stop does nothing unless IsStarted is true.
            if ( !IsStarted )
                return;
            mPlayer.Kill();   
            IsStarted = false;
        }

        public event EventHandler<bool> IsStartedChanged;
    }
}
