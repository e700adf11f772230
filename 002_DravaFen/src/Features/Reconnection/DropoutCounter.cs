/*
 * Counts how many times one WebRTC input reports a lost signal, and exposes that count as a
 * bindable property. It also provides a command that sets the count back to zero.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SymeBex.FenreRia.Models;

namespace DravaFen.Features.Reconnection
{
    public class DropoutCounter : ObservableObject
    {
        private readonly FenreRiaWebRTCInput input;
        private RelayCommand dropoutCmd;

        public DropoutCounter(FenreRiaWebRTCInput input)
        {
            this.input = input;
            input.SignalLost += Input_SignalLost;
        }

        private int dropouts;

        public int Dropouts
        {
            get => dropouts;
            private set => Set(ref dropouts, value);
        }

        /// <summary>
        /// The command is created on first access and reused after that.
        /// </summary>
        public RelayCommand ResetDropoutCmd => dropoutCmd ?? (dropoutCmd = new RelayCommand(() => Dropouts = 0));

        private void Input_SignalLost(object sender, EventArgs e)
        {
            Dropouts++;
        }
    }
}
