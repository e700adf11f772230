using System;
using System.Collections.Generic;

namespace SoldeNia.WPF.Infrastructure.Overlays
{
    /// <summary>
    /// Gives values for overlay text tags such as "${Client}": LastNotification holds the latest
    /// value of each tag and Notify is raised with it whenever one changes.
    /// </summary>
    public interface IOverlayNotifier
    {
        event EventHandler<Dictionary<string, string>> Notify;

        Dictionary<string, string> LastNotification { get; }
    }
}
