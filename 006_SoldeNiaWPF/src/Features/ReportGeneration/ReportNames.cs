namespace SoldeNia.WPF.Features.ReportGeneration;

/// <summary>
/// The report names; each is also the name of the report's sheet.
/// </summary>
public static class ReportNames
{
	public const string AnomalyLog = "Anomaly Log";
	public const string DataLog = "Data Log";
	public const string EventLog = "Event Log";
	public const string InspectionLog = "Inspection Log";
	public const string PhotoLog = "Photo Log";
	public const string VideoLog = "Video Log";
}
