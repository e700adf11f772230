/*
 * Describes one kind of inspection event: a name, an integer severity, the names of its extra
 * fields and whether a still image is taken; TryParse builds one from a comma-separated line.
 */
namespace SoldeNia.WPF.Features.Eventing.Models
{
    public class InspectionEvent
    {
        public InspectionEvent(string name, IEnumerable<string> fields)
            : this(name, 0, fields)
        {
        }

        public InspectionEvent(string name, int severity, IEnumerable<string> fields)
        {
            Name = name;
            Severity = severity;
            Fields = fields;
        }

        public InspectionEvent(string name, int severity, IEnumerable<string> fields, bool takeStill)
            : this(name, severity, fields)
        {
            this.TakeStill = takeStill;
        }

        public IEnumerable<string> Fields { get; }
        public string Name { get; }

        /// <summary>
        /// Defaults to true; only the four-argument constructor sets it, so the other constructors
        /// and TryParse always yield true.
        /// </summary>
        public bool TakeStill { get; init; } = true;

        /// <summary>
        /// Gets the configured inspection severity.
        /// </summary>
        public int Severity { get; }

        public static bool TryParse(string str, out InspectionEvent? evt)
        {
            evt = null;

            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            try
            {
                // Traced cases: "Crack" gives severity 0 and no fields; "Crack,3" gives severity 3
                // and no fields; "Crack,3,Depth,Length" gives severity 3 with two fields;
                // "Crack,Depth" gives severity 0 with Depth as the only field, because a second
                // part that is not an integer is read as a field. Names and fields keep any
                // surrounding spaces.
                string[] parts = str.Split(',');
                if (parts.Length == 1)
                {
                    evt = new InspectionEvent(parts[0], []);
                    return true;
                }

                if (parts.Length == 2 && int.TryParse(parts[1], out int severityOnly))
                {
                    evt = new InspectionEvent(parts[0], severityOnly, []);
                    return true;
                }

                List<string> fields = [];
                if (int.TryParse(parts[1], out int severity))
                {
                    for (int j = 2; j < parts.Length; j++)
                    {
                        fields.Add(parts[j]);
                    }

                    evt = new InspectionEvent(parts[0], severity, fields);
                }
                else
                {
                    for (int j = 1; j < parts.Length; j++)
                    {
                        fields.Add(parts[j]);
                    }

                    evt = new InspectionEvent(parts[0], fields);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
