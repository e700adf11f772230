/*
 * Builds one Excel report file. Generate checks for an .xlsx name, replaces any existing file and
 * adds a worksheet named after the chosen format. It then collects titles and project fields,
 * loads events, data logs and media-derived operations from the project context, hands them to the
 * format and saves. GetOperations turns stored images and videos into timestamped operation
 * records, with service text ('Framegrab: ChN', 'Recording: ChN') and descriptions that the report
 * formats parse. ReportFormats is the fixed set of six formats a caller chooses from.
 */
using OfficeOpenXml;

using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.ProjectDetails;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Eventing;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Paths;
using SoldeNia.WPF.Shared.Projects;

using System.IO;
using System.Text.Json;

namespace SoldeNia.WPF.Features.ReportGeneration;

public class EventsReportGenerator
{
	public List<IReportFormat> ReportFormats { get; }

	public EventsReportGenerator()
	{
		// The three InspectionLogReport entries differ only in which of events, photos and videos
		// they include.
		ReportFormats = new List<IReportFormat>
		{
			new InspectionLogReport { Name = ReportNames.InspectionLog },
			new InspectionLogReport { Name = ReportNames.VideoLog, IncludePhotos = false, IncludeEvents = false },
			new InspectionLogReport { Name = ReportNames.PhotoLog, IncludeVideos = false, IncludeEvents = false },
			new EventsLogReport { Name = ReportNames.EventLog },
			new AnomalyLogReport { Name = ReportNames.AnomalyLog },
			new DataLogReport { Name = ReportNames.DataLog }
		};
	}

	public async Task Generate(
		string filename,
		IReportFormat format,
		string client,
		ProjectDetails.ProjectDetails projectDetails,
		IProjectContext projectContext)
	{
		if (!filename.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase))
			throw new ArgumentException("filename must end in xlsx");

		var f = new FileInfo(filename);

		// Deleting first means the package starts with no existing workbook, so the saved file
		// holds only this run's sheet.
		if (f.Exists) f.Delete();

		using var excel = new ExcelPackage(new FileInfo(filename));
		var sheet = excel.Workbook.Worksheets.Add(format.Name);

		var titles = new List<string> { client, format.Name };

		// Fixed fields alternate with up to five custom details, in the order a two-per-row layout
		// reads them. Dictionary.Add throws on a repeated label; the catch logs it, keeps the
		// fields added before the duplicate and drops the rest.
		var fields = new Dictionary<string, string>();
		try
		{
			fields.Add("Project Name", projectDetails.Name);
			if (projectDetails.CustomDetails.Length != 0)
				fields.Add(projectDetails.CustomDetails[0].Label, projectDetails.CustomDetails[0].Value);
			fields.Add("Client", projectDetails.Client);
			if (projectDetails.CustomDetails.Length > 1)
				fields.Add(projectDetails.CustomDetails[1].Label, projectDetails.CustomDetails[1].Value);
			fields.Add("Date", projectDetails.Date.ToString());
			if (projectDetails.CustomDetails.Length > 2)
				fields.Add(projectDetails.CustomDetails[2].Label, projectDetails.CustomDetails[2].Value);
			fields.Add("Location", projectDetails.Location);
			if (projectDetails.CustomDetails.Length > 3)
				fields.Add(projectDetails.CustomDetails[3].Label, projectDetails.CustomDetails[3].Value);
			fields.Add("Vessel", projectDetails.Vessel);
			if (projectDetails.CustomDetails.Length > 4)
				fields.Add(projectDetails.CustomDetails[4].Label, projectDetails.CustomDetails[4].Value);
		}
		catch (Exception e)
		{
			EventLogService.WriteEntry($"Project details may contain duplicate label: {e}");
		}

		IEnumerable<OperationRecord> ops = Enumerable.Empty<OperationRecord>();
		ops = await GetOperations(projectContext);

		EventLogService.WriteEntry($"ops\n{JsonSerializer.Serialize(ops)}");

		var events = await projectContext.Events.GetAllAsync();

		var data = await projectContext.DataLogs.GetAllAsync();

		format.Generate(f, sheet, titles, fields, events, ops, data);

		excel.Save();
	}
	/// <summary>
	/// Images and videos are each sorted by creation time, and videos are grouped by session to
	/// find each session's earliest start and latest end (Created + Duration).
	/// </summary>
	private static async Task<IReadOnlyList<OperationRecord>> GetOperations(IProjectContext projectContext)
	{
		var imagesRaw = await projectContext.Media.GetImagesAsync();

		List<ImageInfo> images = imagesRaw.OrderBy(x => x.Created).ToList();

		var vidsRaw = await projectContext.Media.GetVideosAsync();

		var vids = vidsRaw.OrderBy(x => x.Created).ToList();


		var sessionGroups = vids
		.GroupBy(v => v.SessionId)
		.ToDictionary(
			g => g.Key,
			g => (Start: g.Min(v => v.Created), End: g.Max(v => v.Created + v.Duration))
		);


		var operations = new List<OperationRecord>();

		foreach (var image in images)
		{
			operations.Add(
					new OperationRecord(
						image.Created,
						$"Framegrab: Ch{image.ChannelNumber}",
						"File Saved",
						image.Path
					  ));
		}

		foreach (var video in vids)
		{
			// A video opening its session is 'File Started' and any other is 'File Split'; the one
			// ending at the session end also yields 'File Completed'. For videos at 10:00 lasting
			// 10 minutes and at 10:10 lasting 5, this gives Started at 10:00, Split at 10:10 and
			// Completed at 10:15.
			var boundary = sessionGroups[video.SessionId];
			var opType = video.Created == boundary.Start
					   ? "File Started"
					   : "File Split";

			operations.Add(
				new OperationRecord(
					video.Created,
					$"Recording: Ch{video.ChannelNumber}",
					opType,
					video.Path
				));

			if ((video.Created + video.Duration) == boundary.End)
			{
				operations.Add(
					new OperationRecord(
						(video.Created + video.Duration),
						$"Recording: Ch{video.ChannelNumber}",
						"File Completed",
						video.Path
					));
			}
		}

		// OrderBy is stable, so records with equal timestamps keep insertion order, with images
		// before videos.
		return operations.OrderBy(x => x.Timestamp).ToList();
	}
}
