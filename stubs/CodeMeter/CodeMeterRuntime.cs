// Stand-in for the CodeMeter licence runtime (a service installed with the dongle drivers, not
// served by any registry). It always refuses: no licence is ever found, so the program's licence
// check sees an unlicensed machine. No key is made or held here.
using System.Collections.Generic;

namespace CodeMeter
{
    /// <summary>
    /// One licence entry as the runtime reports it.
    /// </summary>
    public class CmLicenseEntry
    {
        public uint ProductCode { get; set; }

        public uint FeatureMap { get; set; }

        public uint UnitCounter { get; set; }

        public System.DateTime MaintenancePeriodEnd { get; set; }

        public string Text { get; set; }
    }

    public static class CmRuntime
    {
        /// <summary>
        /// The licences for the product code present on this machine: always none.
        /// </summary>
        public static IReadOnlyList<CmLicenseEntry> FindLicenses(uint productCode) => System.Array.Empty<CmLicenseEntry>();
    }
}
