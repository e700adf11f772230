using System;

namespace SoldeNia.WPF.Shared.Unsorted
{
    /// <summary>
    /// Turns a path template, whose ${...} placeholders stand for the time, the channel, defined
    /// data and the like, into a path.
    /// </summary>
    public interface IPathParsingService
    {
        /// <summary>
        /// Resolves every placeholder of <paramref name="template"/>. With
        /// <paramref name="isPath"/> the template is a whole path rather than a file name; the
        /// time placeholders take <paramref name="time"/>, or the current time when it is null.
        /// </summary>
        string Parse(string template, bool isPath = false, DateTimeOffset? time = null);

        /// <summary>
        /// Resolves only the time placeholders of <paramref name="template"/>, with
        /// <paramref name="time"/>, and leaves the others.
        /// </summary>
        string ParseTime(string template, DateTimeOffset time);
    }
}
