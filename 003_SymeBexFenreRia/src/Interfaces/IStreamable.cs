/*
 * Streams from a URI, with async start and stop that each report a boolean.
 */
using System;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Interfaces;

public interface IStreamable
{
    bool? IsStarted { get; }

    Task<bool> StartStreamAsync(Uri uri);
    Task<bool> StopAsync();
}
