using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// What the UDP, TCP and serial communicators share: their events, the text put around what
    /// they send, what is done to what they receive, and their connected and sending states.
    /// </summary>
    public abstract class CommunicatorBase : ObservableObject
    {
        protected readonly object sync = new();
        private bool isConnected;
        private bool isSending;

        public event EventHandler<string> DataReceived;

        public event EventHandler<bool> IsConnectedChanged;

        public event EventHandler<bool> IsSendingChanged;

#pragma warning disable CS0067 // nothing to notify yet; the interface asks for the event
        public event EventHandler<NotifyEventArgs> Notify;
#pragma warning restore CS0067

        public string Append { get; set; } = string.Empty;

        public bool IsConnected
        {
            get => isConnected;
            protected set
            {
                if (Set(ref isConnected, value))
                {
                    RaisePropertyChanged("Status");
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsSending
        {
            get => isSending;
            protected set
            {
                if (Set(ref isSending, value))
                {
                    IsSendingChanged?.Invoke(this, value);
                }
            }
        }

        public Func<string, string> Output { get; set; } = s => s;

        public string Prepend { get; set; } = string.Empty;

        public abstract Task SendAsync(CommunicationData data);

        /// <summary>
        /// Sends and returns the next text received, or an empty string after five seconds.
        /// </summary>
        public async Task<string> SendSyncAsync(CommunicationData data)
        {
            var reply = new TaskCompletionSource<string>();
            void Handler(object sender, string e) => reply.TrySetResult(e);
            DataReceived += Handler;
            try
            {
                await SendAsync(data);
                var done = await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromSeconds(5)));
                return done == reply.Task ? reply.Task.Result : string.Empty;
            }
            finally
            {
                DataReceived -= Handler;
            }
        }

        /// <summary>
        /// Raises what was received, after <see cref="Output"/>.
        /// </summary>
        protected void OnDataReceived(string text) => DataReceived?.Invoke(this, (Output ?? (s => s))(text));
    }
}
