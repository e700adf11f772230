namespace SoldeNia.Core.Desktop.Messaging.Interfaces
{
    /// <summary>
    /// Looks a value up by key.
    /// </summary>
    public interface ILoader<TKey, TValue>
    {
        TValue Load(TKey key);
    }
}
