/*
 * Holds a settable connection flag and raises an event when it changes.
 */
using System;

namespace SymeBex.FenreRia.Interfaces;

public interface IConnectionService
{
    event EventHandler<bool> IsConnectedChanged;

    bool IsConnected { get; set; }
}
