using System;

namespace SoldeNia.WPF.Shared.TimeSource
{
    /// <summary>
    /// Gives the time the program stamps on recordings, stills, logs and overlays.
    /// </summary>
    public interface ITimeSourceService
    {
        DateTimeOffset Now();
    }
}
