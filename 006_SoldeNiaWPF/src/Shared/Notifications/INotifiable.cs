namespace SoldeNia.WPF.Shared.Notifications
{
    /// <summary>
    /// Something that receives notifications.
    /// </summary>
    public interface INotifiable
    {
        void ReceiveNotification(object sender, NotifyEventArgs e);
    }
}
