using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.DefinedData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace SoldeNia.WPF.Shared.TimeSource
{
    /// <summary>
    /// The time carried in the data of one source, such as the clock of a survey system. Each
    /// time the parsed data of <see cref="DataSource"/> holds a date and time, that time is taken
    /// and runs on from there with this computer's clock until the next one arrives. Until a time
    /// has arrived, the computer's clock is given.
    /// </summary>
    public class DataTimeSource : ITimeSourceService
    {
        private readonly object sync = new object();
        private readonly Stopwatch sinceMatch = new Stopwatch();
        private ISenderReceiver<CommunicationData> dataSource;
        private DateTime? matched;

        public DataTimeSource(IDataDefinitionParsingService parsingService)
        {
            parsingService.DataDefined += (sender, data) => OnDataDefined(sender, data);
        }

        /// <summary>
        /// Raised with the time found in the data, each time one is found.
        /// </summary>
        public event EventHandler<DateTime> DateTimeMatched;

        /// <summary>
        /// The source whose data gives the time; a new source drops the time of the old one.
        /// </summary>
        public ISenderReceiver<CommunicationData> DataSource
        {
            get => dataSource;
            set
            {
                lock (sync)
                {
                    dataSource = value;
                    matched = null;
                    sinceMatch.Reset();
                }
            }
        }

        public DateTimeOffset Now()
        {
            lock (sync)
            {
                if (matched == null)
                {
                    return DateTimeOffset.Now;
                }
                return new DateTimeOffset(matched.Value) + sinceMatch.Elapsed;
            }
        }

        /// <summary>
        /// Takes the time of data parsed from <see cref="DataSource"/>; data of other sources is
        /// left alone.
        /// </summary>
        public void OnDataDefined(object sender, Dictionary<string, string> data)
        {
            if (data == null || dataSource == null || !ReferenceEquals(sender, dataSource))
            {
                return;
            }

            if (!TryFindDateTime(data, DateTime.Today, out var time))
            {
                return;
            }

            lock (sync)
            {
                matched = time;
                sinceMatch.Restart();
            }
            DateTimeMatched?.Invoke(this, time);
        }

        /// <summary>
        /// Finds a date and time in parsed data by the names of its fields: a field whose name
        /// holds both "date" and "time" (or "timestamp"), else a "date" field with a "time" field,
        /// else a "time" field alone (hh:mm:ss or hhmmss.ss), which is taken as a time of <paramref name="today"/>.
        /// Names are compared without regard to case; values are read in the invariant culture.
        /// </summary>
        public static bool TryFindDateTime(IDictionary<string, string> data, DateTime today, out DateTime time)
        {
            time = default;
            var fields = data.Where(d => !string.IsNullOrWhiteSpace(d.Key) && !string.IsNullOrWhiteSpace(d.Value)).ToList();

            bool Has(string key, string part) => key.Contains(part, StringComparison.OrdinalIgnoreCase);

            foreach (var field in fields.Where(f => (Has(f.Key, "date") && Has(f.Key, "time")) || Has(f.Key, "timestamp")))
            {
                if (TryParse(field.Value, out time))
                {
                    return true;
                }
            }

            var dateField = fields.FirstOrDefault(f => Has(f.Key, "date") && !Has(f.Key, "time"));
            var timeField = fields.FirstOrDefault(f => Has(f.Key, "time") && !Has(f.Key, "date"));

            if (dateField.Value != null && timeField.Value != null
                && TryParse(dateField.Value.Trim() + " " + timeField.Value.Trim(), out time))
            {
                return true;
            }

            if (timeField.Value != null
                && (TimeSpan.TryParseExact(timeField.Value.Trim(), new[] { "hhmmss", @"hhmmss\.FFFFFFF" }, CultureInfo.InvariantCulture, out var timeOfDay)
                    || TimeSpan.TryParse(timeField.Value.Trim(), CultureInfo.InvariantCulture, out timeOfDay))
                && timeOfDay >= TimeSpan.Zero && timeOfDay < TimeSpan.FromDays(1))
            {
                time = today.Date + timeOfDay;
                return true;
            }

            return false;
        }

        private static bool TryParse(string value, out DateTime time)
            => DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out time);

        public override string ToString() => "Data Time";
    }
}
