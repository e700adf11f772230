namespace SymeBex.Interfaces
{
    /// <summary>
    /// Turns one line or block of text into an object, or null when the text is not its format.
    /// </summary>
    public interface IParser
    {
        object Parse(string data);
    }
}
