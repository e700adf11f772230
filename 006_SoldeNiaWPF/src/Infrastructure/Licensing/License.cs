using System;

namespace SoldeNia.WPF.Infrastructure.Licensing
{
    /// <summary>
    /// A licence found on this machine for one product code.
    /// </summary>
    public class License
    {
        public int ProductCode { get; init; }

        public int NumberOfChannels { get; init; }

        public bool AllowEdgeStreaming { get; init; }

        /// <summary>
        /// The last day on which releases are covered by the licence.
        /// </summary>
        public DateTime MaintenancePeriod { get; init; }

        public string Description { get; init; } = string.Empty;

        public override string ToString() =>
            $"{Description} (product {ProductCode}, {NumberOfChannels} channel(s), maintenance until {MaintenancePeriod:yyyy-MM-dd})";
    }
}
