using SoldeNia.WPF.Shared.Notifications;

namespace SymeBex.Interfaces
{
    /// <summary>
    /// Receives the notifications that the message router passes on from notifiers.
    /// </summary>
    public interface INotifiable
    {
        void ReceiveNotification(object sender, NotifyEventArgs e);
    }
}
