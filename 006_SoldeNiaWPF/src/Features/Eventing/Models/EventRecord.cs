/*
 * Holds one logged event: timestamp, category, name, severity, data text, a numeric Id and an
 * optional project-plan item. The toolkit's source generator turns the isPlaybackActive field into
 * an observable IsPlaybackActive property, which the playback highlighter toggles and which is
 * left out of JSON.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    public partial class EventRecord : ObservableObject
    {
        /// <summary>
        /// Indicates whether this event is active for the current recorded playback time.
        /// </summary>
        [JsonIgnore]
        [ObservableProperty]
        private bool isPlaybackActive;

        public EventRecord(
            DateTimeOffset timestamp,
            string category,
            string eventName,
            Severity severity,
            string data)
        {
            Timestamp = timestamp;
            Category = category;
            EventName = eventName;
            Severity = severity;
            Data = data;
        }

        /// <summary>
        /// Chains to the five-argument constructor and then sets ProjectPlanItem, which otherwise
        /// stays empty.
        /// </summary>
        public EventRecord(
            DateTimeOffset timestamp,
            string category,
            string eventName,
            Severity severity,
            string data,
            string projectPlanItem) : this(timestamp, category, eventName, severity, data)
        {
            ProjectPlanItem = projectPlanItem;
        }

        public string Category { get; set; } = string.Empty;
        public string Data { get; set; } = string.Empty;
        public long Id { get; set; }
        public string EventName { get; set; } = string.Empty;
        public string ProjectPlanItem { get; set; } = string.Empty;
        public Severity Severity { get; set; }
        public DateTimeOffset Timestamp { get; }

        public override string ToString()
        {
            // Fields are comma-joined without quoting, and Id and ProjectPlanItem are left out.
            return $"{Timestamp},{Category},{EventName},{Severity},{Data}";
        }
    }
}
