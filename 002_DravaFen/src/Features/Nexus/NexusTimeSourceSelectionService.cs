using SoldeNia.Nexus;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.TimeSource;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Features.Nexus
{
    /// <summary>
    /// Makes the survey time the program's time as soon as a survey program sends its time to any
    /// of the Nexus servers.
    /// </summary>
    public class NexusTimeSourceSelectionService
    {
        public NexusTimeSourceSelectionService(CompositeTimeSource timeSource, IEnumerable<NexusTCPServer> servers, IDispatcher dispatcher)
        {
            var nexusTime = timeSource.TimeSources.OfType<CompositeNexusTimeSource>().FirstOrDefault();
            if (nexusTime == null)
            {
                return;
            }

            foreach (var server in servers)
            {
                server.RequestReceived += (_, request) =>
                {
                    if (request.StartsWith("TIME", StringComparison.OrdinalIgnoreCase) && timeSource.Selected != nexusTime)
                    {
                        dispatcher.Invoke(() => timeSource.Selected = nexusTime);
                    }
                };
            }
        }
    }
}
