namespace SymeBex.Messaging.Interfaces
{
    /// <summary>
    /// Connects notifiers with the objects that want their notifications.
    /// </summary>
    public interface IMessageRouter
    {
        void Add(object participant);

        void Remove(object participant);
    }
}
