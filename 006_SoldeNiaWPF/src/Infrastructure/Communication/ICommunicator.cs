using System;
using System.Threading.Tasks;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A connection that sends and receives text (UDP, TCP, serial...). Received text goes
    /// through <see cref="Output"/> before DataReceived is raised; sent text is wrapped in
    /// <see cref="Prepend"/> and <see cref="Append"/>.
    /// </summary>
    public interface ICommunicator : ISenderReceiver<CommunicationData>, INotifier
    {
        event EventHandler<bool> IsConnectedChanged;

        event EventHandler<bool> IsSendingChanged;

        CommunicatorAddress Address { get; set; }

        string Append { get; set; }

        bool IsConnected { get; }

        bool IsSending { get; }

        Func<string, string> Output { get; set; }

        string Prepend { get; set; }

        string Status { get; }

        Task<bool> ConnectAsync();

        Task<bool> ConnectAsync(CommunicatorAddress address);

        Task DisconnectAsync();

        /// <summary>
        /// Sends and waits for the reply.
        /// </summary>
        Task<string> SendSyncAsync(CommunicationData data);
    }

    /// <summary>
    /// A communicator whose address is a <typeparamref name="T"/>.
    /// </summary>
    public interface ICommunicator<T> : ICommunicator where T : CommunicatorAddress
    {
        new T Address { get; set; }

        Task<bool> ConnectAsync(T address);
    }
}
