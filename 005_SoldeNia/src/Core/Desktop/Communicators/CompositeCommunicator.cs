/*
 * Combines any number of communicators behind one communicator interface, so callers can connect,
 * send and configure all of them in a single call. The constructor subscribes to each child's
 * events. Data and notifications are passed upward unchanged, and the child connection and sending
 * flags are copied into this object's own flags. Setting Append, Prepend or Output pushes the same
 * value down to every child. The connect, disconnect and send methods await the children one after
 * another, in the order they were passed in. Address is not supported: reading or writing it
 * throws.
 */
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// This use the composite pattern essentially wrapping multiple communicators and acting
    /// as one itself.
    /// 
    /// Note: The Address is intentionally not implemented and will throw an exception if used.
    /// </summary>
    public class CompositeCommunicator : ObservableObject, ICommunicator<CommunicatorAddress>
    {
        #region Fields

        /// <summary>
        /// Holds the constructor's params array. Its order sets the order of every call and of the
        /// lines in the SendSyncAsync result.
        /// </summary>
        private readonly IEnumerable<ICommunicator> communicators;
        private bool isConnected;
        private bool isSending;
        private string append = string.Empty;
        private Func<string, string> output = s => s;
        private string prepend = string.Empty;

        #endregion Fields

        #region Public Constructors

        public CompositeCommunicator(params ICommunicator[] communicators)
        {
            this.communicators = communicators;

            foreach (ICommunicator item in communicators)
            {
                // The child is kept as the sender, so subscribers can tell which child produced
                // the data or notification.
                item.DataReceived += (s, e) => DataReceived?.Invoke(s, e);

                item.Notify += (s, e) => Notify?.Invoke(s, e);

                // The composite flag mirrors whichever child reported last. For example, if child
                // A raises true and then child B raises false, IsConnected becomes false even
                // while A is still connected.
                item.IsConnectedChanged += Item_IsConnectedChanged;
                item.IsSendingChanged += Item_IsSendingChanged;
            }
        }

        #endregion Public Constructors

        #region Public Events

        public event EventHandler<string>? DataReceived;

        public event EventHandler<bool>? IsConnectedChanged;

        public event EventHandler<bool>? IsSendingChanged;

        public event EventHandler<NotifyEventArgs>? Notify;

        #endregion Public Events

        #region Public Properties

        public CommunicatorAddress Address
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public string Append
        {
            get => append;
            set
            {
                // Children are only written when the value changes, so assigning the current value
                // again does not overwrite a child that was configured individually.
                if (append != value)
                {
                    append = value;
                    foreach (var item in communicators)
                    {
                        item.Append = value;
                    }
                }
            }
        }

        public bool IsConnected
        {
            get => isConnected;
            set
            {
                // Set returns true only when the value actually differs. As a result,
                // IsConnectedChanged fires once per real change, alongside PropertyChanged.
                if (Set(ref isConnected, value))
                {
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsSending
        {
            get => isSending;
            set
            {
                if (Set(ref isSending, value))
                {
                    IsSendingChanged?.Invoke(this, value);
                }
            }
        }

        public Func<string, string> Output
        {
            get => output;
            set
            {
                // Unlike Append and Prepend, there is no equality check here, so every assignment
                // replaces every child's Output delegate.
                output = value;
                foreach (var item in communicators)
                {
                    item.Output = value;
                }
            }
        }

        public string Prepend
        {
            get => prepend;
            set
            {
                if (prepend != value)
                {
                    prepend = value;

                    foreach (var item in communicators)
                    {
                        item.Prepend = value;
                    }
                }
            }
        }

        public string Status => IsConnected ? "Connected" : "Disconnected";

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Each connect is awaited in turn, so an exception from one child stops the loop and later
        /// children are never attempted. The result is true if at least one child is connected
        /// afterwards; with two children where only one connects, it returns true.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            foreach (var item in communicators)
            {
                await item.ConnectAsync();
            }

            return communicators.Any(c => c.IsConnected);
        }

        public async Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            foreach (var item in communicators)
            {
                await item.ConnectAsync(address);
            }

            return communicators.Any(c => c.IsConnected);
        }

        public async Task DisconnectAsync()
        {
            foreach (var item in communicators)
            {
                await item.DisconnectAsync();
            }
        }

        /// <summary>
        /// Sends go out sequentially, so the second child receives the data only after the first
        /// child's send completes.
        /// </summary>
        public async Task SendAsync(CommunicationData data)
        {
            foreach (var item in communicators)
            {
                await item.SendAsync(data);
            }
        }

        /// <summary>
        /// AppendLine puts each child's reply on its own line, in child order. Replies "OK" and
        /// "ERR" give "OK", newline, "ERR", newline. No children gives an empty string.
        /// </summary>
        public async Task<string> SendSyncAsync(CommunicationData data)
        {
            var appender = new StringBuilder();
            foreach (var item in communicators)
            {
                appender.AppendLine(await item.SendSyncAsync(data));
            }
            return appender.ToString();
        }

        #endregion Public Methods

        #region Private Methods

        private void Item_IsConnectedChanged(object? sender, bool e) => IsConnected = e;

        private void Item_IsSendingChanged(object? sender, bool e) => IsSending = e;

        #endregion Private Methods
    }
}
