/*
 * Provides start and stop commands for the Rayfin recorders of every recording selection whose
 * UseRayfin flag is set. Start runs the recorders one at a time and halts the whole set at the
 * first failure message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.WPF.Shared.Dialogs;
using DravaFen.Features.Recording;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    public class MultiRayfinRecordingVM(IEnumerable<RecordingSelectionService> recordings, IDialogService dialog) : ObservableObject
    {
        private readonly IDialogService dialog = dialog;
        private readonly IEnumerable<RecordingSelectionService> recordings = recordings;
        private RelayCommand startRecordingCmd;
        private RelayCommand stopRecordingCmd;

        public RelayCommand StartRecordingCmd
        {
            // Each StartAsync is awaited before the next one begins. A result other than the empty
            // string counts as a message. With three selected and the second failing, the dialog
            // shows, all three get stopped, and the third is never started.
            get => (startRecordingCmd ?? (startRecordingCmd = new RelayCommand(async () =>
             {
                 foreach (var rayfin in GetStartedRayfins())
                 {
                     var started = await rayfin.StartAsync();
                     if (started != string.Empty)
                     {
                         dialog.Show(started, "Contoso", MessageBoxButton.OK);
                         StopRecordingCmd.Execute(null);
                         break;
                     }
                 }
             })));
        }

        public RelayCommand StopRecordingCmd
        {
            get => (stopRecordingCmd ?? (stopRecordingCmd = new RelayCommand(() =>
            {
                // StopAsync is called without awaiting, so the command returns before the stops
                // finish.
                foreach (var rayfin in GetStartedRayfins())
                    rayfin.StopAsync();
            })));
        }

        /// <summary>
        /// The query also returns recorders that have not started yet. It is evaluated again on
        /// every call, so it reflects the current UseRayfin flags.
        /// </summary>
        IEnumerable<RayfinInternalRecorder> GetStartedRayfins()
        {
            return recordings.Where(r => r.UseRayfin).Select(r => r.RayfinInternalRecorder);

        }
    }
}
