namespace SymeBex.Interfaces
{
    /// <summary>
    /// Marks a part that is started together with its input (ISubCMLPlugins builds on it). No
    /// caller uses a member of it directly.
    /// </summary>
    public interface IStartable
    {
    }
}
