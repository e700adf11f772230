/*
 * Holds the editable project header fields and pushes each change to overlay listeners. Each of
 * the six setters (Client, Date, Location, Name, Notes, Vessel) acts only when SetProperty reports
 * a real change. It writes the new text into LastNotification under a "${Field}" placeholder key
 * and raises Notify with that same dictionary. A listener therefore receives all six current
 * values, not just the changed one. CustomDetails is a separate list of labelled free-text
 * entries, and changing those entries raises no Notify.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoldeNia.WPF.Infrastructure.Overlays;

namespace SoldeNia.WPF.Features.ProjectDetails
{
    public class ProjectDetails : ObservableObject, IOverlayNotifier
    {
        private DateTime date = DateTime.MinValue;

        public event EventHandler<Dictionary<string, string>>? Notify;

        /// <summary>
        /// Returning early when SetProperty sees an equal value stops repeated Notify calls for
        /// assignments that change nothing.
        /// </summary>
        public string Client { get => client; set { if (!SetProperty(ref client, value)) return; LastNotification["${Client}"] = value; Notify?.Invoke(this, LastNotification); } }
        /// <summary>
        /// Because the property is init-only, a caller may replace these defaults when constructing
        /// the object. Each default entry starts with an empty Value and only a hint in
        /// PlaceholderText.
        /// </summary>
        public ProjectDetail[] CustomDetails { get; init; } =
        [
            new()
            {
                Label = "Dive / Operation ID",
                Value = string.Empty,
                PlaceholderText = "Optional reference for this dive or operation",
            },
            new()
            {
                Label = "Asset / Structure",
                Value = string.Empty,
                PlaceholderText = "Platform, pipeline, or structure being inspected",
            },
            new()
            {
                Label = "System",
                Value = string.Empty,
                PlaceholderText = "Subsystem or component (if applicable)",
            },
            new()
            {
                Label = "Inspection Type",
                Value = string.Empty,
                PlaceholderText = "e.g. General Visual, Detailed, NDT",
            },
            new()
            {
                Label = "Operator",
                Value = string.Empty,
                PlaceholderText = "Person responsible for review or inspection",
            },
        ];

        /// <summary>
        /// Date goes into the dictionary through the current culture's default ToString format. Its
        /// placeholder stays empty until Date is first set to something other than MinValue,
        /// because assigning MinValue again is not a change.
        /// </summary>
        public DateTime Date { get => date; set { if (!SetProperty(ref date, value)) return; LastNotification["${Date}"] = value.ToString(); Notify?.Invoke(this, LastNotification); } }

        /// <summary>
        /// All six keys start as empty text, so listeners can replace every placeholder from the
        /// first notification onward. The same instance is mutated and passed each time, so a
        /// listener that keeps the reference sees later edits.
        /// </summary>
        public Dictionary<string, string> LastNotification { get; } = new() { { "${Client}", string.Empty }, { "${Date}", string.Empty }, { "${Location}", string.Empty }, { "${Name}", string.Empty }, { "${Notes}", string.Empty }, { "${Vessel}", string.Empty } };

        public string Location { get => location; set { if (!SetProperty(ref location, value)) return; LastNotification["${Location}"] = value; Notify?.Invoke(this, LastNotification); } }

        public string Name { get => name; set { if (!SetProperty(ref name, value)) return; LastNotification["${Name}"] = value; Notify?.Invoke(this, LastNotification); } }

        public string Notes { get => notes; set { if (!SetProperty(ref notes, value)) return; LastNotification["${Notes}"] = value; Notify?.Invoke(this, LastNotification); } }

        public string Vessel { get => vessel; set { if (!SetProperty(ref vessel, value)) return; LastNotification["${Vessel}"] = value; Notify?.Invoke(this, LastNotification); } }

        private string client = string.Empty;
        private string location = string.Empty;
        private string name = string.Empty;
        private string notes = string.Empty;

        private string vessel = string.Empty;
    }
}
