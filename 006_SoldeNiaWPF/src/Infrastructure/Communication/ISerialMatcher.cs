using System;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Picks the wanted value out of lines of incoming data.
    /// </summary>
    public interface ISerialMatcher
    {
        /// <summary>
        /// Raised with each non-empty result.
        /// </summary>
        event EventHandler<string> MatchUpdated;

        /// <summary>
        /// The value found in the line, or an empty string when the line does not match.
        /// </summary>
        string Parse(string input);

        Task ParseAsync(string input);
    }
}
