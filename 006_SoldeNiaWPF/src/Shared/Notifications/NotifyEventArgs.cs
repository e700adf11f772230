/*
 * Carries a message text and its MessageTypes kind to receivers; Target, which stays null with the
 * two-argument constructor, names the type meant to handle it.
 */
namespace SoldeNia.WPF.Shared.Notifications
{
    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(string message, MessageTypes messageType)
        {
            Message = message;
            MessageType = messageType;
        }

        /// <summary>
        /// Target names the type the notification is meant for.
        /// </summary>
        public NotifyEventArgs(string message, MessageTypes messageType, Type target) : this(message, messageType)
        {
            Target = target;
        }

        public string Message { get; }

        public MessageTypes MessageType { get; }

        public Type Target { get; }
    }
}
