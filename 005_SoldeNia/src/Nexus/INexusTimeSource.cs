using SoldeNia.WPF.Shared.TimeSource;

namespace SoldeNia.Nexus
{
    /// <summary>
    /// A time source that gives the survey time the Nexus program last reported.
    /// </summary>
    public interface INexusTimeSource : ITimeSourceService
    {
        /// <summary>
        /// True once the survey program has reported a time.
        /// </summary>
        bool HasTime { get; }
    }
}
