using System.IO;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Logging
{
    /// <summary>
    /// Writes lines of log text, to the logger's own file or to a given one.
    /// </summary>
    public interface ILogger
    {
        Task LogAsync(string data);

        Task LogAsync(string data, FileInfo file);
    }
}
