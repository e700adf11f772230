namespace SoldeNia.WPF.Shared.Notifications
{
    /// <summary>
    /// Something that sends notifications.
    /// </summary>
    public interface INotifier
    {
        event EventHandler<NotifyEventArgs> Notify;
    }
}
