using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeNia.Core.Desktop
{
    /// <summary>
    /// Passes on only the NMEA sentences whose header has a definition. A sentence is
    /// "$HEADER,f1,f2,...[*checksum]"; when a checksum is given it must match, or the sentence is
    /// rejected. Rejected input gives an empty string.
    /// </summary>
    public class NmeaMatcher : ObservableObject, IMatcher
    {
        private List<NmeaDefinition> defs;
        private NmeaDefinition? lastDefinition;

        public NmeaMatcher() : this(null)
        {
        }

        public NmeaMatcher(IEnumerable<NmeaDefinition>? defs)
        {
            this.defs = defs?.ToList() ?? new List<NmeaDefinition>();
        }

        /// <summary>
        /// Raised when a parsed sentence matches a different definition than the one before.
        /// </summary>
        public event EventHandler<NmeaDefinition>? DefinitionUpdated;

        public IEnumerable<NmeaDefinition> Definitions => defs;

        public static bool IsChecksumValid(string sentence)
        {
            int star = sentence.LastIndexOf('*');
            if (star < 0)
            {
                return true;
            }

            string given = sentence[(star + 1)..].Trim();
            if (given.Length != 2)
            {
                return false;
            }

            int start = sentence.StartsWith("$") || sentence.StartsWith("!") ? 1 : 0;
            byte sum = 0;
            for (int i = start; i < star; i++)
            {
                sum ^= (byte)sentence[i];
            }

            return string.Equals(sum.ToString("X2"), given, StringComparison.OrdinalIgnoreCase);
        }

        public string Parse(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            string sentence = input.Trim();
            if (!IsChecksumValid(sentence))
            {
                return string.Empty;
            }

            int star = sentence.LastIndexOf('*');
            string body = star >= 0 ? sentence[..star] : sentence;
            string[] tokens = body.Split(',');
            NmeaDefinition? def = defs.FirstOrDefault(d => d.Header == tokens[0]);
            if (def == null)
            {
                return string.Empty;
            }

            foreach (NmeaField field in def.Fields)
            {
                field.Value = field.Index > 0 && field.Index < tokens.Length ? tokens[field.Index] : string.Empty;
            }

            if (!ReferenceEquals(def, lastDefinition))
            {
                lastDefinition = def;
                DefinitionUpdated?.Invoke(this, def);
            }

            return sentence;
        }

        public void SetDefs(IEnumerable<NmeaDefinition> defs)
        {
            // No change notice here: FilteredCommunicator answers a notice from its matcher by
            // calling SetDefs again.
            this.defs = defs?.ToList() ?? new List<NmeaDefinition>();
        }
    }
}
