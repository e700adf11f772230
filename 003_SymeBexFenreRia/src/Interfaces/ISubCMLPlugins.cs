/*
 * Adds an IMPlugins instance and its change event to the startable contract.
 */
using System;
using MPLATFORMLib;
using SymeBex.Interfaces;

namespace SymeBex.FenreRia.Interfaces;

public interface ISubCMLPlugins : IStartable
{
    event EventHandler<IMPlugins> IMPluginsChanged;

    IMPlugins IMPlugins { get; }
}
