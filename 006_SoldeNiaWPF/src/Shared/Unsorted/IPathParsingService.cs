namespace SoldeNia.WPF.Shared.Unsorted
{
    /// <summary>
    /// Turns a path template of text and ${tag} tokens into a path.
    /// </summary>
    public interface IPathParsingService : IPathTimeParsingService
    {
        /// <summary>
        /// Resolves every known tag, the time tags with the current time.
        /// </summary>
        string Parse(string template);

        /// <summary>
        /// Resolves every known tag; the time tags only when resolveTime is true.
        /// </summary>
        string Parse(string template, bool resolveTime);

        /// <summary>
        /// Resolves every known tag; the time tags, when resolveTime is true, with the given time.
        /// </summary>
        string Parse(string template, bool resolveTime, DateTimeOffset time);

        /// <summary>
        /// Resolves the time tags with the given time; other tags stay.
        /// </summary>
        string ParseTime(string template, DateTimeOffset time);
    }
}
