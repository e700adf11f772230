/*
 * Exposes a command that asks a camera object for its RTSP URL and starts the given input with it.
 * A null URL is reported to the user as bad credentials. Starting is not awaited, so the command
 * returns before the connection attempt ends.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Shared.Dialogs;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using System.Windows;
using System;

namespace DravaFen.Features.EthernetInput
{
    public class RTSPConnectionService
    {
        public RTSPConnectionService(MPLinkInputVM inputVm , IDialogService dialog)
        {
            this.inputVm = inputVm;
            this.dialog = dialog;
        }
        private RelayCommand<IRTSPCamera> connectCmd;
        private readonly IDialogService dialog;
        private readonly MPLinkInputVM inputVm;

        public RelayCommand<IRTSPCamera> ConnectCmd
        {
            get
            {
                return connectCmd ?? (connectCmd = new RelayCommand<IRTSPCamera>(
                async (IRTSPCamera o) =>
                {
                    var uri = await o.GetRTSPAddress();
                    if (uri is null)
                    {
                        dialog.Show("Invalid username and/or password." , "SoldeNia" , MessageBoxButton.OK);
                        return;
                    }
                    // Since StartAsync prefers RTSPAddress, any IPAddress stored on the input is
                    // ignored for this connection.
                    inputVm.RTSPAddress = uri.AbsoluteUri;
                    _ = inputVm.StartAsync();
                }));
            }
        }
    }
}
