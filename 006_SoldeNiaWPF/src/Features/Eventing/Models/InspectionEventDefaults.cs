/*
 * Builds the built-in catalog of inspection event types: six categories, each with a display name,
 * an icon name and its events. Every event here is created with TakeStill set to true and no extra
 * fields. Only the first category carries non-zero severities, from 1 to 3; all other events have
 * severity 0. Each call to Create builds new category and event objects, so callers never share
 * instances across calls.
 */
namespace SoldeNia.WPF.Features.Eventing.Models
{
    public static class InspectionEventDefaults
    {
        /// <summary>
        /// The collection expressions produce a new list per call; it is returned as IReadOnlyList,
        /// though the InspectionEvents list inside each category is still a mutable List.
        /// </summary>
        public static IReadOnlyList<InspectionEventCategory> Create()
        {
            // Biofouling appears in two forms: "Marine Growth / Biofouling" with severity 1 under
            // anomalies and plain "Biofouling" with severity 0 under environment; they are
            // distinct names with different severities.
            return
            [
                new() {
                    // Severity values here: 1 for Corrosion, Debris and Marine Growth; 2 for
                    // Excessive Movement, Bare Metal and General Damage; 3 for Crack or Fracture,
                    // Leak and Through-Wall Defect.
                    Name = "Anomaly / Issue",
                    Icon = "ExclamationTriangle",
                    InspectionEvents =
                    [
                        CreateEvent("Corrosion",                        severity: 1, takeStill: true),
                        CreateEvent("Debris - Soft Rope / Metallic",            severity: 1, takeStill: true),
                        CreateEvent("Excessive Movement",                       severity: 2, takeStill: true),
                        CreateEvent("Crack or Fracture",                        severity: 3, takeStill: true),
                        CreateEvent("Marine Growth / Biofouling",               severity: 1, takeStill: true),
                        CreateEvent("Bare Metal",                               severity: 2, takeStill: true),
                        CreateEvent("Leak / Fluid Release",                     severity: 3, takeStill: true),
                        CreateEvent("Through-Wall Defect",                      severity: 3, takeStill: true),
                        CreateEvent("General Damage",                           severity: 2, takeStill: true),
                    ]
                },
                new() {
                    Name = "Object Identified",
                    Icon = "CubeThick",
                    InspectionEvents =
                    [
                        CreateEvent("Anode", severity: 0, takeStill: true),
                        CreateEvent("Clamp", severity: 0, takeStill: true),
                        CreateEvent("Pipe / Cable", severity: 0, takeStill: true),
                        CreateEvent("Mattress", severity: 0, takeStill: true),
                        CreateEvent("Guidepost", severity: 0, takeStill: true),
                        CreateEvent("Valve", severity: 0, takeStill: true),
                        CreateEvent("Caisson Section", severity: 0, takeStill: true),
                        CreateEvent("Obstacle / Crossing", severity: 0, takeStill: true),
                        CreateEvent("Pump / Asset Visible", severity: 0, takeStill: true),
                    ]
                },
                new() {
                    Name = "Environment",
                    Icon = "Waves",
                    InspectionEvents =
                    [
                        CreateEvent("Marine Life Present", severity: 0, takeStill: true),
                        CreateEvent("Current Shift or Drift", severity: 0, takeStill: true),
                        CreateEvent("Sediment Disturbed", severity: 0, takeStill: true),
                        CreateEvent("Biofouling", severity: 0, takeStill: true),
                    ]
                },
                new() {
                    Name = "Camera",
                    Icon = "CameraPath",
                    InspectionEvents =
                    [
                        CreateEvent("Low Visibility / Poor Lighting", severity: 0, takeStill: true),
                        CreateEvent("Obscured Target", severity: 0, takeStill: true),
                        CreateEvent("Bubble Interference", severity: 0, takeStill: true),
                    ]
                },
                new() {
                    Name = "Action / Phase Marker",
                    Icon = "PlusSquare",
                    InspectionEvents =
                    [
                        CreateEvent("Start Survey", severity: 0, takeStill: true),
                        CreateEvent("End Survey", severity: 0, takeStill: true),
                        CreateEvent("Enter Cage", severity: 0, takeStill: true),
                        CreateEvent("Exit Cage", severity: 0, takeStill: true),
                        CreateEvent("Start Laying", severity: 0, takeStill: true),
                        CreateEvent("Stop Laying", severity: 0, takeStill: true),
                        CreateEvent("Pre-Cleaning", severity: 0, takeStill: true),
                        CreateEvent("Post-Cleaning", severity: 0, takeStill: true),
                        CreateEvent("Take CP Reading", severity: 0, takeStill: true),
                        CreateEvent("Lay Speed Change", severity: 0, takeStill: true),
                        CreateEvent("Termination", severity: 0, takeStill: true),
                        CreateEvent("Recovery", severity: 0, takeStill: true),
                    ]
                },
                new() {
                    Name = "Operator Note",
                    Icon = "Pencil",
                    InspectionEvents =
                    [
                        CreateEvent("Follow-Up Needed", severity: 0, takeStill: true),
                        CreateEvent("Site Marker", severity: 0, takeStill: true),
                        CreateEvent("General Observation", severity: 0, takeStill: true),
                        CreateEvent("Change of Shift / Handover", severity: 0, takeStill: true),
                        CreateEvent("Training Note", severity: 0, takeStill: true),
                        CreateEvent("+Enter Comment (freeform text)", severity: 0, takeStill: true),
                    ]
                },
            ];
        }

        /// <summary>
        /// Puts takeStill before the params fields array, which C# requires to be last, and
        /// defaults it to true; when no field names are passed, fields is an empty array rather
        /// than null, so Fields on the resulting event is never null from this path.
        /// </summary>
        private static InspectionEvent CreateEvent(
            string name,
            int severity,
            bool takeStill = true,
            params string[] fields)
        {
            // Reorders the arguments for the four-argument constructor, the only one that assigns
            // TakeStill; the explicit value overrides the property's default.
            return new InspectionEvent(name, severity, fields, takeStill);
        }
    }
}
