/*
 * Holds a path and streams a given file asynchronously, or stops streaming.
 */
using System.IO;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Interfaces;

public interface IFileStreamable
{
    string Path { get; set; }

    Task<bool> StartStreamAsync(FileInfo file);
    void StopStream();
}
