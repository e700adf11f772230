/*
 * Lists windows asynchronously as a map from native handle to string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Interfaces;

public interface IWindowGrabber
{
    public Task<IDictionary<nint, string>> GetWindowsAsync();
}
