using System;

namespace SoldeNia.WPF.Shared.TimeSource
{
    /// <summary>
    /// The clock of this computer, in its local time zone.
    /// </summary>
    public class PCTimeSource : ITimeSourceService
    {
        public DateTimeOffset Now() => DateTimeOffset.Now;

        public override string ToString() => "PC Time";
    }
}
