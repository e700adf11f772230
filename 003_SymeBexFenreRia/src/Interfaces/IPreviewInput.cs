/*
 * Starts and stops a preview input asynchronously and exposes its IMObject, resolution and
 * nullable started state.
 */
using System;
using System.Threading.Tasks;
using System.Drawing;
using MPLATFORMLib;

namespace SymeBex.FenreRia.Interfaces;

public interface IPreviewInput
{
    event EventHandler<bool?> IsStartedChanged;

    bool? IsStarted { get; }

    IMObject GetMObject();
    Size GetResolution();
    Task StartAsync();
    Task StopAsync();
}
