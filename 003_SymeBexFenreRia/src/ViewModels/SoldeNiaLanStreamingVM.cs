/*
 * Lists the host's IPv4 addresses for the user to pick from, and copies the viewing address to the
 * clipboard with its loopback host replaced by the chosen address.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.HTML5;
using SoldeNia.WPF.Infrastructure.Communication;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SymeBex.FenreRia.ViewModels
{
    public class SoldeNiaLanStreamingVM
    {
        private readonly string viewAddress;
        private RelayCommand copyCmd;
        private IPAddress selectedAddress;
        public ObservableCollection<IPAddress> IPAddresses { get; } = new ObservableCollection<IPAddress>();
        public SoldeNiaLanStreamingVM(IEnumerable<IPreviewInput> inputs, IStreamer streamer, 
            string vAddress, ISettingsService settings, string id)
        {
            // The addresses come from a DNS lookup of the local host name, keeping only IPv4
            // entries.
            IPAddresses = new ObservableCollection<IPAddress>(Dns.GetHostEntry(Dns.GetHostName())
                .AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork));
            viewAddress = vAddress;
        }

        public RelayCommand CopyCmd =>
            copyCmd ?? (copyCmd = new RelayCommand(() =>
            {
                // With no address selected, the command does nothing.
                if (SelectedAddress == null)
                    return;
                string path = viewAddress.Replace("127.0.0.1", SelectedAddress.ToString()).Replace("localhost", SelectedAddress.ToString());
                try
                {
                    // Clipboard failures are swallowed, so a failed copy gives no feedback.
                    System.Windows.Clipboard.SetText(path);
                }
                catch { }
            }));

        public IPAddress SelectedAddress
        {
            get { return selectedAddress; }
            set { selectedAddress = value; }
        }
    }
}
