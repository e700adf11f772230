using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Shared.Messaging
{
    /// <summary>
    /// The one registry of who receives which kind of message.
    /// </summary>
    public class MessageIOC
    {
        private readonly List<(MessageTypes Type, object Receiver, Type ReceiverType)> receivers = new();

        public static MessageIOC Instance { get; } = new MessageIOC();

        public void Add(MessageTypes messageType, object receiver, Type receiverType)
        {
            lock (receivers)
            {
                receivers.Add((messageType, receiver, receiverType));
            }
        }
    }
}
