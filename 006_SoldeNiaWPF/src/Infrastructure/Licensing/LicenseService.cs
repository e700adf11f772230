using System;
using System.Collections.Generic;
using System.Linq;
using CodeMeter;

namespace SoldeNia.WPF.Infrastructure.Licensing
{
    /// <summary>
    /// Finds the licences of the program's product codes in the CodeMeter runtime. Without the
    /// runtime, or without a licence in it, there is no valid licence and none can be selected.
    /// </summary>
    public class LicenseService
    {
        /// <summary>Feature bit of a licence that allows edge streaming.</summary>
        private const uint EdgeStreamingFeature = 0x1;

        private readonly List<License> validLicenses;

        /// <param name="trackLicenseTask">Whether licences are read from the CodeMeter runtime;
        /// when false no licence is found.</param>
        public LicenseService(bool trackLicenseTask, IEnumerable<int> productCodes)
            : this(trackLicenseTask, productCodes?.Select(c => (uint)c))
        {
        }

        public LicenseService(bool trackLicenseTask, IEnumerable<uint> productCodes)
        {
            validLicenses = trackLicenseTask
                ? (productCodes ?? Enumerable.Empty<uint>()).SelectMany(Read).Where(l => l.NumberOfChannels > 0).ToList()
                : new List<License>();
        }

        public License SelectedLicense { get; private set; }

        public IEnumerable<License> ValidLicenses => validLicenses;

        /// <summary>
        /// Makes the licence the one in use; only a valid licence can be selected.
        /// </summary>
        public void SelectLicense(License license)
        {
            if (license == null || !validLicenses.Contains(license))
            {
                throw new ArgumentException("Only a valid licence can be selected.", nameof(license));
            }

            SelectedLicense = license;
        }

        public bool HasValidEdgeLicense() => validLicenses.Any(l => l.AllowEdgeStreaming);

        private static IEnumerable<License> Read(uint productCode) =>
            CmRuntime.FindLicenses(productCode).Select(entry => new License
            {
                ProductCode = (int)entry.ProductCode,
                NumberOfChannels = (int)entry.UnitCounter,
                AllowEdgeStreaming = (entry.FeatureMap & EdgeStreamingFeature) != 0,
                MaintenancePeriod = entry.MaintenancePeriodEnd,
                Description = entry.Text ?? string.Empty,
            });
    }
}
