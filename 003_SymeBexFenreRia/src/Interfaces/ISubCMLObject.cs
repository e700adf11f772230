/*
 * Exposes a base IMObject and a started flag, each with its own change event.
 */
using System;
using MPLATFORMLib;

namespace SymeBex.FenreRia.Interfaces;

public interface ISubCMLObject
{
    event EventHandler<IMObject> BaseIMObjectChanged;
    event EventHandler<bool> IsStartedChanged;

    IMObject BaseIMObject { get; }
    bool IsStarted { get; }
}
