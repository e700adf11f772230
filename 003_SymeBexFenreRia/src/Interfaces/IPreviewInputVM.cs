/*
 * Gives a view model for a preview input: a nullable started state and its event, an async stop,
 * an icon, a type label and a summary.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;

namespace SymeBex.FenreRia.Interfaces;

public interface IPreviewInputVM
{
    event EventHandler<bool?>? IsStartedChanged;

    bool? IsStarted { get; }

    Task StopAsync();
    PathGeometry Icon { get; }
    string InputType { get; }
    string Summary { get; }
}
