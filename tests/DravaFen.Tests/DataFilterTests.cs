/*
 * Checks NMEA filtering. A matcher built from sentence definitions passes lines whose header it
 * knows and fills that definition's fields from the comma-separated values. Anything it refuses
 * comes back as an empty string. A FilteredCommunicator applies such a matcher to what its
 * communicator outputs.
 */
using System.Linq;
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.Communicators;
using Xunit;

namespace DravaFen.Tests
{
    public class DataFilterTests
    {
        /// <summary>
        /// A GGA definition whose three field names take the three values after the header, in
        /// order.
        /// </summary>
        private static NmeaDefinition Gga() => new NmeaDefinition("$GPGGA", "Time", "Latitude", "NS");

        [Fact]
        public void NmeaMatcherPassesKnownSentencesAndFillsFields()
        {
            var def = Gga();
            var matcher = new NmeaMatcher(new[] { def });
            NmeaDefinition updated = null;
            matcher.DefinitionUpdated += (_, d) => updated = d;

            // The trailing CR LF is dropped from the returned line, and the matched definition is
            // reported through DefinitionUpdated.
            Assert.Equal("$GPGGA,123519,4807.038,N", matcher.Parse("$GPGGA,123519,4807.038,N\r\n"));
            Assert.Same(def, updated);
            Assert.Equal(new[] { "123519", "4807.038", "N" }, def.Fields.Select(f => f.Value).ToArray());
        }

        [Fact]
        public void NmeaMatcherRejectsUnknownHeadersBadChecksumsAndEmptyLines()
        {
            var matcher = new NmeaMatcher(new[] { Gga() });

            Assert.Equal(string.Empty, matcher.Parse("$GPRMC,123519,A"));
            // A checksum of 00 does not match the line, so it is refused.
            Assert.Equal(string.Empty, matcher.Parse("$GPGGA,123519*00"));
            Assert.Equal(string.Empty, matcher.Parse("   "));

            // XOR of "GPGGA,1" is 0x4B.
            Assert.Equal("$GPGGA,1*4B", matcher.Parse("$GPGGA,1*4B"));
        }

        [Fact]
        public void FilteredCommunicatorDropsWhatItsFilterRejects()
        {
            var communicator = new CompositeCommunicator();
            var filtered = new FilteredCommunicator(communicator, new NmeaMatcher(new[] { Gga() }), null, 1);

            Assert.Same(communicator, filtered.Communicator);
            // The communicator's own output now goes through the matcher: a known header passes,
            // while other headers and plain garbage come back empty.
            Assert.Equal("$GPGGA,1,2,S", communicator.Output("$GPGGA,1,2,S"));
            Assert.Equal(string.Empty, communicator.Output("$GPVTG,054.7,T"));
            Assert.Equal(string.Empty, communicator.Output("garbage"));
        }

        [Fact]
        public void EditingTheCustomFilterWhileNmeaIsChosenButNotYetSetIsReported()
        {
            var custom = new SoldeNia.WPF.Infrastructure.Communication.Matcher();
            // The custom matcher is kept while NMEA is the chosen type, and editing its Format
            // still raises MatcherChanged.
            var filtered = new FilteredCommunicator(new CompositeCommunicator(), custom, null, 1) { MatcherType = "NMEA" };
            var changed = false;
            filtered.MatcherChanged += (_, _) => changed = true;

            custom.Format = "{1}";

            Assert.True(changed);
        }
    }
}
