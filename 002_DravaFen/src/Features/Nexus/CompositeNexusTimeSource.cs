using SoldeNia.WPF.Shared.TimeSource;
using System.Collections.Concurrent;

namespace DravaFen.Features.Nexus
{
    /// <summary>
    /// Allows to composite multiple time sources (services) together and devise a user friendly name
    /// when multiple time sources are used to get the current time.
    /// </summary>
    public class CompositeNexusTimeSource : ITimeSourceService
    {
        /// <summary>
        /// Only the first source in the bag is read; ConcurrentBag has no insertion order, so with
        /// several sources the one used is not fixed.
        /// </summary>
        public void Add(ITimeSourceService timeSourceService)
        {
            this.timeSourceServices.Add(timeSourceService);
        }

        private DateTimeOffset previousNexusNow;
        private ConcurrentBag<ITimeSourceService> timeSourceServices = new ConcurrentBag<ITimeSourceService>();
        public DateTimeOffset Now()
        {
            // Falls back to system time when no source has been added.
            var nexusNow = timeSourceServices.FirstOrDefault()?.Now() ?? DateTimeOffset.Now;

            // the first request from the nexus service to get time times out a lot, 
            // this mitigates that where the default time is provided so that the first call to time 
            // returns system time.
            if (nexusNow > previousNexusNow)
            {
                previousNexusNow = nexusNow;
                return nexusNow;
            }
            return DateTimeOffset.Now;
        }

        public override string ToString()
        {
            // Display name shown for this time source.
            return "Nexus Survery Time Source";
        }
    }
}
