/*
 * Participants live in one list guarded by a lock. Add subscribes a notifier once and Remove
 * unsubscribes it. Each notification is delivered from a copy of the list taken under the lock, so
 * receivers run outside it.
 */
using SoldeNia.WPF.Shared.Notifications;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;

namespace SymeBex.Messaging.Models
{
    /// <summary>
    /// Process-wide router: every notification raised by a registered INotifier is passed to every
    /// registered INotifiable other than the sender itself. An object can be both.
    /// </summary>
    public class MessageRouter : IMessageRouter
    {
        /// <summary>
        /// Guards participants, because Add, Remove and notifications may come from different
        /// threads.
        /// </summary>
        private readonly object sync = new object();
        private readonly List<object> participants = new List<object>();

        public static MessageRouter Instance { get; } = new MessageRouter();

        public void Add(object participant)
        {
            if (participant == null)
            {
                return;
            }

            lock (sync)
            {
                // The duplicate check keeps a notifier from being subscribed twice, which would
                // deliver each of its notifications twice.
                if (participants.Contains(participant))
                {
                    return;
                }

                participants.Add(participant);
            }

            if (participant is INotifier notifier)
            {
                notifier.Notify += Notifier_Notify;
            }
        }

        public void Remove(object participant)
        {
            if (participant == null)
            {
                return;
            }

            lock (sync)
            {
                // Only a participant that was actually in the list is unsubscribed.
                if (!participants.Remove(participant))
                {
                    return;
                }
            }

            if (participant is INotifier notifier)
            {
                notifier.Notify -= Notifier_Notify;
            }
        }

        private void Notifier_Notify(object sender, NotifyEventArgs e)
        {
            List<INotifiable> receivers;
            lock (sync)
            {
                // Receivers are copied to a list inside the lock and called after it is released.
                // A receiver can then call Add or Remove while handling a notification without
                // changing the list being walked. The sender is skipped by reference, so an object
                // that is both notifier and notifiable never gets its own notification.
                receivers = participants.OfType<INotifiable>().Where(p => !ReferenceEquals(p, sender)).ToList();
            }

            foreach (var receiver in receivers)
            {
                receiver.ReceiveNotification(sender, e);
            }
        }
    }
}
