namespace SymeBex.Interfaces
{
    /// <summary>
    /// An object whose state can be written to a log as text.
    /// </summary>
    public interface ILogData
    {
        string GetLogData();
    }
}
