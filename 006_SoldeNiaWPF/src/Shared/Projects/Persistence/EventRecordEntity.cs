using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Represents an entity used to store event records in the database.
/// </summary>
public sealed class EventRecordEntity
{
    /// <summary>
    /// Gets or sets the unique identifier for the event record.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the category of the event.
    /// </summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets additional metadata or detailed data describing the event.
    /// </summary>
    public string Data { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the descriptive name of the event.
    /// </summary>
    public string EventName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the plan item associated with the event.
    /// </summary>
    public string ProjectPlanItem { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the severity level of the event (e.g., Error, Warning, Info).
    /// </summary>
    public Severity Severity { get; set; }

    /// <summary>
    /// Gets or sets the timestamp when the event occurred, stored in UTC time.
    /// </summary>
    public DateTime TimestampUtc { get; set; }
}
