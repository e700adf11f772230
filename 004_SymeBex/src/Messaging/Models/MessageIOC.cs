using SoldeNia.WPF.Shared.Notifications;

namespace SymeBex.Messaging.Models
{
    /// <summary>
    /// Process-wide register of which object handles which message type, and as what type it was
    /// registered.
    /// </summary>
    public class MessageIOC
    {
        private readonly object sync = new object();
        private readonly Dictionary<MessageTypes, List<(object Handler, Type Type)>> handlers = new Dictionary<MessageTypes, List<(object Handler, Type Type)>>();

        public static MessageIOC Instance { get; } = new MessageIOC();

        /// <summary>
        /// Registers the handler for the message type; the same handler is kept once per type.
        /// </summary>
        public void Add(MessageTypes messageType, object handler, Type type)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            lock (sync)
            {
                if (!handlers.TryGetValue(messageType, out var list))
                {
                    list = new List<(object Handler, Type Type)>();
                    handlers.Add(messageType, list);
                }

                if (!list.Any(h => ReferenceEquals(h.Handler, handler)))
                {
                    list.Add((handler, type ?? handler.GetType()));
                }
            }
        }
    }
}
