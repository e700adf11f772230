namespace SoldeNia.WPF.Shared.Unsorted
{
    /// <summary>
    /// Resolves the time tags of a path template (${YYYY}, ${MM}, ${HH}...).
    /// </summary>
    public interface IPathTimeParsingService
    {
        /// <summary>
        /// Resolves the time tags with the current time; other tags stay.
        /// </summary>
        string ParseTime(string template);
    }
}
