/*
 * Saves a framegrab to a path asynchronously and reports changes to its plugins.
 */
using System;
using System.Threading.Tasks;
using MPLATFORMLib;

namespace SymeBex.FenreRia.Interfaces;

public interface IFramegrabbable
{
    event EventHandler<IMPlugins> IMPluginsChanged;

    bool IsStarted { get; }
    Task<bool> TakeFramegrabAsync(string path);
}
