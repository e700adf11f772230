/*
 * Header and numbered fields for one sentence type; NmeaMatcher picks a definition whose Header
 * equals a sentence's first token and writes each field's Value from the token at its Index.
 */
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldeNia.Core.Desktop
{
    /// <summary>
    /// Describes one NMEA sentence: its header (e.g. "$GPGGA") and the names of its fields.
    /// </summary>
    public class NmeaDefinition : ObservableObject
    {
        private string header = string.Empty;

        public NmeaDefinition()
        {
        }

        public NmeaDefinition(string header, params string[] fieldNames)
        {
            this.header = header;
            for (int i = 0; i < fieldNames.Length; i++)
            {
                // Numbering starts at 1 because token 0 of a split sentence is the header, so
                // ("$GPGGA", "Time", "Lat") gives Time at 1 and Lat at 2.
                Fields.Add(new NmeaField(i + 1, fieldNames[i]));
            }
        }

        public ObservableCollection<NmeaField> Fields { get; set; } = new ObservableCollection<NmeaField>();

        public string Header
        {
            get => header;
            set => Set(ref header, value);
        }

        /// <summary>
        /// That example prints "$GPGGA (Time,Lat)".
        /// </summary>
        public override string ToString() => $"{Header} ({string.Join(",", Fields.Select(f => f.Name))})";
    }
}
