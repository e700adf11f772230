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

        /// <summary>
        /// Hands the message to every receiver registered for its type that can take notifications;
        /// a message with a Target goes only to receivers registered under that type.
        /// </summary>
        public void Send(object sender, NotifyEventArgs e)
        {
            List<(MessageTypes Type, object Receiver, Type ReceiverType)> matches;
            lock (receivers)
            {
                matches = receivers.Where(r => r.Type == e.MessageType && (e.Target is null || r.ReceiverType == e.Target)).ToList();
            }

            foreach (var match in matches)
            {
                (match.Receiver as INotifiable)?.ReceiveNotification(sender, e);
            }
        }
    }
}
