namespace SoldeNia.WPF.Shared.Unsorted
{
    /// <summary>
    /// Resolves the time placeholders of a path template with the current time and leaves the
    /// others.
    /// </summary>
    public interface IPathTimeParsingService
    {
        string ParseTime(string template);
    }
}
