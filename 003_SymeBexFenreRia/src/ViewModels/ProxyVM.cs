/*
 * Holds a proxy server URL, user name and password as a stored setting, and when applied installs
 * them as the process-wide default web proxy. Settings arrive through ApplySettings or
 * ApplySettingsAsync, which copy the three values from a clone and then run ApplyCmd. The
 * parameterless constructor used for JSON leaves the dialog service null, so an apply through that
 * instance shows no confirmation.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Unsorted;
using System;
using System.Net;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

namespace SymeBex.FenreRia.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class ProxyVM : ObservableObject, ISetting, IId
    {
        private readonly IDialogService dialog;

        private RelayCommand applyCmd;
        private string proxyPassword;
        private string proxyServerUrl;
        private string proxyUsername;

        [JsonConstructor]
        public ProxyVM() : this (null)
        {
        }

        [PreferredConstructor]
        public ProxyVM(IDialogService dialog)
        {
            this.dialog = dialog;
        }

        /// <summary>
        /// The command can run only when all three values are non-empty, while Apply itself checks
        /// only the URL.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ApplyCmd =>
            applyCmd ??
                (applyCmd = new RelayCommand(Apply, () => 
                    !string.IsNullOrEmpty(ProxyPassword) &&
                    !string.IsNullOrEmpty(ProxyServerUrl) &&
                    !string.IsNullOrEmpty(ProxyUsername)));

        [PrimaryKey]
        public int Id { get; set; }
        public string ProxyPassword 
        { 
            get => proxyPassword;
            set => Set(nameof(ProxyPassword), ref proxyPassword, value);
        }
        public string ProxyServerUrl 
        { 
            get => proxyServerUrl; 
            set => Set(nameof(ProxyServerUrl), ref proxyServerUrl, value);
        }
        public string ProxyUsername 
        {
            get => proxyUsername; 
            set => Set(nameof(ProxyUsername), ref proxyUsername, value); 
        }

        /// <summary>
        /// Rejects null up front; the overload that takes object would fail later, on its first
        /// property read.
        /// </summary>
        public void ApplySettings(ProxyVM clone)
        {
            if (clone == null)
                throw new ArgumentNullException(nameof(clone));
            ApplySettingsAsync(clone);
        }

        public Task ApplySettingsAsync(object clone)
        {
            // Any argument that is not a ProxyVM fails at this cast.
            ProxyVM proxyVM = (ProxyVM)clone;
            ProxyPassword = proxyVM.ProxyPassword;
            ProxyUsername = proxyVM.ProxyUsername;
            ProxyServerUrl = proxyVM.ProxyServerUrl;
            ApplyCmd.Execute(null);
            return Task.CompletedTask;
        }

        private void Apply()
        {
            if(string.IsNullOrEmpty(proxyServerUrl))
            {
                return;
            }

            // The second argument makes local addresses bypass the proxy, and the credentials are
            // the current user name and password.
            WebRequest.DefaultWebProxy = new WebProxy(ProxyServerUrl, true)
            {
                Credentials = new NetworkCredential(ProxyUsername, ProxyPassword)
            };
            dialog?.ShowDialog("Proxy settings have been applied.  Please restart the application so that the settings can take effect.", "SoldeNia", MessageBoxButton.OK);
        }
    }
}
