/*
 * Writes an event log onto one Excel worksheet: column widths, up to two titles, a block of
 * project details laid out two per row, an 18-label header row, then one merged two-row block per
 * event. Generate walks the events and the media operations together in timestamp order.
 * Operations update local state that later event rows read: the open video file per channel and
 * the last recording start. Photo operations instead write their links straight into the sheet.
 * FindData, SetRange and SetLink share a ReportContext holding the sheet, the report file and the
 * data log, so every hyperlink is made relative to the report's folder.
 */
using OfficeOpenXml;

using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;

using System.IO;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Features.ReportGeneration;

public class EventsLogReport : IReportFormat
{
	public bool IncludeEvents { get; }
	public bool IncludePhotos { get; }
	public bool IncludeVideos { get; }
	public string Name { get; set; }

	private readonly List<string> columnLabels = new List<string>
	{ "Timestamp", "Surface Plan", "Event/Category", "Time Elapsed", "Video 1", "Video 2", "Video 3", "Video 4", "Video 5", "Photo 1", "Photo 2", "Photo 3", "Photo 4", "Notes", "Lat", "Long", "Heading", "Depth" };

	/// <summary>
	/// Widths are applied by index starting at column A, so entry i sizes the column under
	/// columnLabels[i]; both lists hold 18 entries.
	/// </summary>
	private readonly List<int> columnWidths = new List<int>
	{ 25, 40, 40, 15, 20, 20, 20, 20, 20, 15, 15, 15, 15, 45, 15, 15, 15, 15 };

	struct ReportContext
	{
		public OfficeOpenXml.ExcelWorksheet sheet;
		public FileInfo file;
		public IEnumerable<SoldeNia.WPF.Features.DataLogging.DataLog> data;
	}

	/// <summary>
	/// Returns the Data of the last log entry, in sequence order, whose timestamp is at or before
	/// dt. It returns an empty string when there are no entries or when dt is earlier than the
	/// first entry.
	/// </summary>
	private static string FindData(DateTimeOffset dt, ref ReportContext context)
	{
		if (!context.data.Any()) return string.Empty;
		if (dt < context.data.First().Timestamp) return string.Empty;
		return context.data.Last(d => d.Timestamp <= dt).Data;
	}

	/// <summary>
	/// Merges the whole range but writes the value only to its top-left cell, which is the cell
	/// Excel shows for a merged area; Generate passes two-row ranges so each event spans its pair
	/// of rows.
	/// </summary>
	private static void SetRange(ExcelRange range, object value, ref ReportContext context)
	{
		range.Merge = true;
		range.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
		context.sheet.SetValue(range.Start.Row, range.Start.Column, value);
	}

	/// <summary>
	/// Writes a HYPERLINK formula whose target is the media path relative to the report's folder
	/// rather than an absolute path. 'Image' and 'Video' pick the fill colours, and any other
	/// operation leaves the cell unfilled; the method always returns true.
	/// </summary>
	private static bool SetLink(int row, int col, string url, string operation, string linkText, ref ReportContext context)
	{
		var relative = Path.GetRelativePath(context.file.DirectoryName ?? context.file.FullName, url ?? string.Empty);
		var r = context.sheet.Cells[row, col];
		if (operation == "Image")
		{
			ReportPalette.ApplyFill(context.sheet.Cells[row, col], ReportPalette.PhotoBackground, ReportPalette.PhotoForeground);
		}
		if (operation == "Video")
		{
			ReportPalette.ApplyFill(context.sheet.Cells[row, col], ReportPalette.VideoBackground, ReportPalette.VideoForeground);
		}
		r.Formula = $"HYPERLINK(\"{relative}\", \"{linkText}\")";
		return true;
	}

	public void Generate(
	FileInfo file,
	ExcelWorksheet sheet,
	IEnumerable<string> titles,
	Dictionary<string, string> projectDetails,
	IEnumerable<EventRecord> events,
	IEnumerable<OperationRecord> operations,
	IEnumerable<SoldeNia.WPF.Features.DataLogging.DataLog> data)
	{
		var context = new ReportContext();
		context.data = data;
		context.sheet = sheet;
		context.file = file;
		try
		{
			// Set the widths of the columns for the sheet, this is universal across sheets
			for (int i = 0; i < columnWidths.Count; i++)
			{
				context.sheet.Column(i + 1).Width = columnWidths[i];
			}

			var titlesArr = titles.ToArray();
			if (titlesArr.Length != 0)
			{
				var titleCell = context.sheet.Cells["A1"];
				titleCell.Style.Font.Size = 24;
				titleCell.Style.Font.Bold = true;
				titleCell.Value = titlesArr[0];
			}

			if (titlesArr.Length > 1)
			{
				var secondTitleCell = context.sheet.Cells["C1"];
				secondTitleCell.Style.Font.Size = 24;
				secondTitleCell.Style.Font.Bold = true;
				secondTitleCell.Value = titlesArr[1];

			}

			// Details go two pairs per row: a right-aligned label in B with its value in C, then a
			// label in D with its value in E, then the next row down.
			int row = 3, col = 2;

			//run through project details
			foreach (var (key, value) in projectDetails)
			{
				context.sheet.SetValue(row, col, key + ":");
				context.sheet.Cells[row, col].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;

				context.sheet.SetValue(row, col + 1, value);
				if (col == 2)
				{
					col = 4;
				}
				else
				{
					col = 2;
					row += 1;
				}
			}

			// Leaves one blank row after the details; with three details (B3:E3 and B4:C4) the
			// header lands on row 6 and event blocks start on row 7.
			row += 2;
			ReportPalette.ApplyColumnHeader(context.sheet.Cells[$"A{row}:N{row}"]);
			context.sheet.Row(row).Height = 25;

			for (int i = 0; i < columnLabels.Count; i++)
			{
				context.sheet.SetValue(row, i + 1, columnLabels[i]);
			}
			var d = context.sheet.Cells[$"A{row}"];


			//ok.  now we're going to need to handle the actual events
			//we need to iterate on both events and operations, knowing that either one or the other will 
			//always contain the smallest timestamp between the two, and that time is the time the operation will appear
			// An enumerator is set to null once it has no more items, so Current is never read past
			// the end, and the loop below treats null as exhausted.
			var evt = events.GetEnumerator(); if (!evt.MoveNext()) evt = null;
			var ops = operations.GetEnumerator(); if (!ops.MoveNext()) ops = null;
			// contentRow is the top of the next two-row event block; it moves down by two in the
			// else branch below, which runs after each event is written.
			var contentRow = row + 1;
			bool eos = false; // end of stream
			// Start time of the latest 'File Started' recording; events after it show the time
			// elapsed since then.
			DateTimeOffset lastStart = DateTimeOffset.MinValue;
			bool beginNewRow = false;

			// Holds the recording file last started on each channel, indexed by the channel number
			// parsed from the service name. A 'File Completed' on any channel replaces the whole
			// array, so later events show no video links until a new recording starts.
			FileInfo[] videos = new FileInfo[7];
			while (!eos)
			{
				// An exhausted stream reads as MaxValue, so whichever stream still has items wins
				// every comparison and is consumed first.
				var evtts = (events.Any()) ? ((evt?.Current != null) ? evt.Current.Timestamp : DateTimeOffset.MaxValue) : DateTimeOffset.MaxValue;
				var opsts = (operations.Any()) ? ((ops?.Current != null) ? ops.Current.Timestamp : DateTimeOffset.MaxValue) : DateTimeOffset.MaxValue;

				//allow mismatching enumerators
				if (evt?.Current == null && ops?.Current == null) {eos= true; continue;}

				if (evtts == DateTimeOffset.MaxValue && opsts == DateTimeOffset.MaxValue) eos = true;

				// Event branch: writes the event's block and advances its enumerator. Because
				// evtts was below opsts, the operation test below then fails and its else moves
				// contentRow down.
				if (evtts < opsts)
				{

					if (beginNewRow)
					{
						lastStart = DateTimeOffset.MinValue;
						beginNewRow = false;
					}

					if (evt?.Current?.Category.Contains("Anomaly") == true)
					{
						ReportPalette.ApplyFill(context.sheet.Cells[$"A{contentRow}:N{contentRow + 1}"],
							ReportPalette.AnomalyBackground, ReportPalette.AnomalyForeground);
					}

					SetRange(context.sheet.Cells[contentRow, 1, contentRow + 1, 1], evt?.Current.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), ref context);
					SetRange(context.sheet.Cells[contentRow, 2, contentRow + 1, 2], evt?.Current.ProjectPlanItem, ref context);
					SetRange(context.sheet.Cells[contentRow, 3, contentRow + 1, 3], evt?.Current.Category + " / " + evt?.Current.EventName, ref context);

					if (lastStart > DateTimeOffset.MinValue)
					{
						// For an event at 10:05:30 after a recording started at 10:00:00, this
						// writes 00:05:30.
						SetRange(context.sheet.Cells[contentRow, 4, contentRow + 1, 4], (evt?.Current.Timestamp - lastStart)?.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture), ref context);
					}


					if (videos.Any(v => v != null))
					{
						// Channel n goes to column 4 + n, so channels 1 to 5 fill Video 1 to Video
						// 5 (columns E to I).
						for (int chan = 1; chan < 6; chan++)
						{
							if (videos[chan] != null)
								SetLink(contentRow, 4 + chan, videos[chan].FullName, "Video", $"vid{chan}", ref context);
						}
					}

					SetRange(context.sheet.Cells[contentRow, 14, contentRow + 1, 14], evt?.Current.Data, ref context);

					// Position comes from the latest data log line at or before the event time.
					var logData = FindData(evt?.Current.Timestamp ?? DateTimeOffset.MinValue, ref context);

					context.sheet.Cells[contentRow, 15, contentRow + 1, 15].Merge = true;
					context.sheet.Cells[contentRow, 16, contentRow + 1, 16].Merge = true;
					// Matches an NMEA GGA sentence: group 3 is latitude with its N/S hemisphere in
					// group 4, and group 5 is longitude with E/W in group 6. Values are copied as
					// written, with a leading minus for S or W; the columns are merged first so
					// the block keeps its shape when nothing matches.
					var gps = Regex.Match(logData, @"(\$\w\wGGA),([^,]+),([^,]+),([^,]+),([^,]+),([^,]+),([^,]+)");
					if (gps.Success)
					{
						SetRange(context.sheet.Cells[contentRow, 15, contentRow + 1, 15], (gps.Groups[4].Value == "S" ? "-" : "") + gps.Groups[3].Value, ref context);
						SetRange(context.sheet.Cells[contentRow, 16, contentRow + 1, 16], (gps.Groups[6].Value == "W" ? "-" : "") + gps.Groups[5].Value, ref context);
					}

					//move to next value
					if (evt != null && !evt.MoveNext())
						evt = null;

				}
				// Operation branch: 'Recording' makes the type Video and 'Still' or 'Framegrab'
				// makes it Image, with Image winning if both appear. The channel comes from
				// 'Ch<number>' and stays 0 when absent, so 'Framegrab: Ch2' gives an Image on
				// channel 2.
				if (opsts < evtts)
				{
					string type = string.Empty;
					if (ops?.Current?.Service.Contains("Recording") == true) type = "Video";
					if (ops?.Current?.Service.Contains("Still") == true || ops?.Current?.Service.Contains("Framegrab") == true) type = "Image";

					int chan = 0;
					if (Regex.Match(ops?.Current?.Service ?? String.Empty, @"Ch(\d+)") is { Success: true } matched) Int32.TryParse(matched.Groups[1].Value, out chan);

					var mediaFile = ops?.Current.Data;

					// Path.Combine returns the data path unchanged when it is already absolute;
					// otherwise it joins it to the report's folder.
					var mediaPath = Path.Combine(context.file.DirectoryName ?? string.Empty, mediaFile ?? string.Empty);
					// The path is empty only when both the folder and the data are empty; such an
					// operation is skipped after its enumerator advances.
					if (string.IsNullOrEmpty(mediaPath)) {if (ops != null && !ops.MoveNext()) ops = null; continue;}
					if (type == "Video" && ops?.Current?.Description == "File Completed")
					{
						videos = new FileInfo[7];
					}
					if (type == "Video" && ops?.Current?.Description == "File Started")
					{
						lastStart = ops.Current.Timestamp;
						videos[chan] = new FileInfo(mediaPath);
					}

					// Photo links go into the lower row of the most recently written event block
					// (contentRow - 1), at column 9 + channel, so channel 2 lands in column K,
					// Photo 2.
					if (type == "Image" && chan > 0 && ops is { Current.Data: not null })
					{
						SoldeNia.WPF.Features.ReportGeneration.EventsLogReport.SetLink(contentRow - 1, 9 + chan, mediaPath, String.IsNullOrEmpty(type) ? String.Empty : type, $"ph{chan}", ref context);
					}

					if (ops != null && !ops.MoveNext())
						ops = null;
				}
				else
				{
					contentRow += 2;
				}
			}

		}
		catch (Exception)
		{
			// The caller logs the failure and saves nothing, so a half-written sheet is not passed
			// off as the whole report.
			throw;
		}
	}
}
