/*
 * Writes each Excel report format from a freshly initialised project that holds two logged events
 * and one GPS reading, then reopens the saved workbook and checks headers, rows, links and
 * positions. Operation records supply recordings and stills, which the event and anomaly reports
 * merge by time into video and photo columns. The helpers find a header row by its first label and
 * read a cell under a named header, so the checks do not depend on fixed columns. One test drives
 * the reports view model end to end through a file dialog that always answers with the same path.
 */
using OfficeOpenXml;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.ReportGeneration;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;
using Xunit;

namespace DravaFen.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own temporary folder, and
/// Dispose deletes it with everything written there.
/// </summary>
public sealed class ReportTests : IDisposable
{
    /// <summary>
    /// Every logged time and operation time is an offset from this instant, so elapsed times in the
    /// reports read as these offsets.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2025, 5, 3, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A GGA sentence whose latitude 5230.1 N and longitude 00412.5 W show up in the reports as
    /// "5230.1" and "-00412.5", so west gives a minus sign; some reports show the whole sentence.
    /// </summary>
    private const string Gga = "$GPGGA,100000,5230.1,N,00412.5,W,1";

    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("r7_reports_");

    public void Dispose() => folder.Delete(true);

    /// <summary>
    /// Logs an anomaly and an object event and a GPS reading into a project, then writes the
    /// report from what the project's stores read back, as the report generator does, and opens
    /// the saved workbook.
    /// </summary>
    private async Task<ExcelWorksheet> WriteReportAsync(IReportFormat format, IEnumerable<OperationRecord> operations)
    {
        // The project's data lives under the test's temporary folder, and InitializeAsync must
        // finish before its stores are used.
        var context = new ProjectContext(new ProjectStoresFactory());
        await context.InitializeAsync(new DirectoryInfo(Path.Combine(folder.FullName, "Project")));
        // LoadAsync runs before any event is logged. The plan item delegate gives every event the
        // same plan path.
        var events = new EventsService(context) { ProjectPlanItem = () => "Site\\Leg A" };
        await events.LoadAsync();
        // The reading at 5 seconds comes before both events, at 10 and 20 seconds, so it is the
        // GPS data shown with each.
        await context.DataLogs.AddAsync(new DataLog(Start.AddSeconds(5), Gga));
        await events.LogEventAsync(Start.AddSeconds(10), string.Empty, "Corrosion", Severity.Low, "pitting");
        await events.LogEventAsync(Start.AddSeconds(20), string.Empty, "Anode", Severity.None, "intact");

        var file = new FileInfo(Path.Combine(folder.FullName, format.Name + ".xlsx"));
        // Generate and Save run inside the using block, so the workbook is written and released
        // before it is reopened; if Generate throws, Save never runs.
        using (var excel = new ExcelPackage(file))
        {
            var sheet = excel.Workbook.Worksheets.Add(format.Name);
            var details = new Dictionary<string, string> { ["Project Name"] = "North Field", ["Client"] = "Acme" };
            // The events and data logs are read back from the project's stores rather than passed
            // in, as the report generator does.
            format.Generate(file, sheet, ["Acme", format.Name], details, await context.Events.GetAllAsync(), operations, await context.DataLogs.GetAllAsync());
            excel.Save();
        }

        var read = new ExcelPackage(file);
        // Exactly one sheet must exist, named after the format, which shows the format added no
        // extra sheets.
        return Assert.Single(read.Workbook.Worksheets);
    }

    private static int HeaderRow(ExcelWorksheet sheet, string firstLabel)
    {
        // Scans column 1 from row 1 to the last used row; First throws if the label is absent,
        // which fails the test.
        return Enumerable.Range(1, sheet.Dimension.End.Row).First(r => sheet.Cells[r, 1].Text == firstLabel);
    }

    private static string Under(ExcelWorksheet sheet, int header, string label, int row)
    {
        var column = Enumerable.Range(1, sheet.Dimension.End.Column).First(c => sheet.Cells[header, c].Text == label);
        // Text and formula are joined because link cells may carry their target in a formula
        // rather than in the shown text, so a Contains check matches either.
        return sheet.Cells[row, column].Text + sheet.Cells[row, column].Formula;
    }

    /// <summary>
    /// A recording from 0 to 30 seconds with a still at 12 seconds; the property builds a new array
    /// on each read.
    /// </summary>
    private static OperationRecord[] VideoOnChannel1 =>
    [
        new(Start, "Recording: Ch1", "File Started", "Leg A\\clip.mp4"),
        new(Start.AddSeconds(12), "Still: Ch1", "Picture Saved", "Leg A\\still.jpg"),
        new(Start.AddSeconds(30), "Recording: Ch1", "File Completed", "Leg A\\clip.mp4"),
    ];

    [Fact]
    public async Task EventsLogListsEveryEventWithItsVideoTimeLinkAndPosition()
    {
        var sheet = await WriteReportAsync(new EventsLogReport { Name = ReportNames.EventLog }, VideoOnChannel1);

        Assert.Equal(ReportNames.EventLog, sheet.Name);
        Assert.Equal(("Acme", ReportNames.EventLog), (sheet.Cells["A1"].Text, sheet.Cells["C1"].Text));
        Assert.Equal(("Project Name:", "North Field", "Client:", "Acme"), (sheet.Cells["B3"].Text, sheet.Cells["C3"].Text, sheet.Cells["D3"].Text, sheet.Cells["E3"].Text));

        int header = HeaderRow(sheet, "Timestamp");
        Assert.Equal(["Timestamp", "Surface Plan", "Event/Category", "Time Elapsed", "Video 1"], Enumerable.Range(1, 5).Select(c => sheet.Cells[header, c].Text));

        // Each event takes two merged rows.
        int first = header + 1;
        // The first event, logged at 10 seconds, is 10 seconds into the recording that started at
        // 0, so its time elapsed is 00:00:10.
        Assert.Equal("2025-05-03 10:00:10", sheet.Cells[first, 1].Text);
        Assert.Equal("Site\\Leg A", sheet.Cells[first, 2].Text);
        Assert.Equal("Anomaly / Issue / Corrosion", sheet.Cells[first, 3].Text);
        Assert.Equal("00:00:10", sheet.Cells[first, 4].Text);
        // The still at 12 seconds falls between the events at 10 and 20 seconds, so it is linked
        // on the second row of the earlier event.
        Assert.Contains("vid1", Under(sheet, header, "Video 1", first));
        // A still is linked on the second row of the event before it.
        Assert.Contains("ph1", Under(sheet, header, "Photo 1", first + 1));
        Assert.Equal(("pitting", "5230.1", "-00412.5"), (Under(sheet, header, "Notes", first), Under(sheet, header, "Lat", first), Under(sheet, header, "Long", first)));
        // Two rows per event put the second event at first + 2.
        Assert.Equal("Object Identified / Anode", sheet.Cells[first + 2, 3].Text);
    }

    [Fact]
    public async Task AnomalyLogListsOnlyAnomaliesWithEachValueUnderItsHeader()
    {
        var sheet = await WriteReportAsync(new AnomalyLogReport { Name = ReportNames.AnomalyLog }, VideoOnChannel1);

        Assert.Equal(ReportNames.AnomalyLog, sheet.Name);
        int header = HeaderRow(sheet, "Timestamp");
        Assert.Equal(["Timestamp", "Event", "Anomaly"], Enumerable.Range(1, 3).Select(c => sheet.Cells[header, c].Text));

        Assert.Equal("2025-05-03 10:00:10", sheet.Cells[header + 1, 1].Text);
        Assert.Equal("Anomaly / Issue / Corrosion", sheet.Cells[header + 1, 3].Text);
        Assert.Contains("ph1", Under(sheet, header, "Photo 1", header + 2));
        Assert.Equal(("pitting", "5230.1", "-00412.5", Gga), (Under(sheet, header, "Notes", header + 1), Under(sheet, header, "Latitude", header + 1), Under(sheet, header, "Longitude", header + 1), Under(sheet, header, "GPS", header + 1)));
        // Only the anomaly is listed: the row after its two rows is empty, so the object event is
        // left out.
        Assert.Equal(string.Empty, sheet.Cells[header + 3, 3].Text);
    }

    /// <summary>
    /// The operations end before the events (a recording started at the top and no more files),
    /// so the merge runs past the end of the operations while events are still to be written.
    /// </summary>
    [Fact]
    public async Task EventsAfterTheLastOperationAreStillWritten()
    {
        // The only operation is at time 0, before both events, so writing must carry on after the
        // operations run out.
        OperationRecord[] startOnly = [new(Start, "Recording: Ch1", "File Started", "Leg A\\clip.mp4")];

        var events = await WriteReportAsync(new EventsLogReport { Name = ReportNames.EventLog }, startOnly);
        int header = HeaderRow(events, "Timestamp");
        Assert.Equal(["Anomaly / Issue / Corrosion", "Object Identified / Anode"], new[] { header + 1, header + 3 }.Select(r => events.Cells[r, 3].Text));

        var anomalies = await WriteReportAsync(new AnomalyLogReport { Name = ReportNames.AnomalyLog }, startOnly);
        Assert.Equal("Anomaly / Issue / Corrosion", anomalies.Cells[HeaderRow(anomalies, "Timestamp") + 1, 3].Text);
    }

    /// <summary>
    /// A video on channel 7 has no slot in the report's video columns. The failure reaches the
    /// report generator, which then saves nothing, instead of a half-written sheet being saved as
    /// if complete.
    /// </summary>
    [Fact]
    public async Task AReportThatFailsPartWayThrowsToItsCaller()
    {
        // With Ch7 there is no video column slot, so the index error must leave Generate, and
        // WriteReportAsync never saves the workbook.
        OperationRecord[] videoOnChannel7 = [new(Start, "Recording: Ch7", "File Started", "Leg A\\clip.mp4")];

        await Assert.ThrowsAsync<IndexOutOfRangeException>(() => WriteReportAsync(new EventsLogReport { Name = ReportNames.EventLog }, videoOnChannel7));
        await Assert.ThrowsAsync<IndexOutOfRangeException>(() => WriteReportAsync(new AnomalyLogReport { Name = ReportNames.AnomalyLog }, videoOnChannel7));
    }

    [Fact]
    public async Task InspectionLogHasOneRowPerEventWithTheDataOfItsMoment()
    {
        // No operations are given: this report has no video columns to fill.
        var sheet = await WriteReportAsync(new InspectionLogReport { Name = ReportNames.InspectionLog }, []);

        Assert.Equal(ReportNames.InspectionLog, sheet.Name);
        int header = HeaderRow(sheet, "Time");
        Assert.Equal(["Time", "Project Plan", "Event Type", "Video Time", "Dive Flag", "ID", "Ruler", "Calipers", "Depth", "NDT", "Details", "Data"],
            Enumerable.Range(1, 12).Select(c => sheet.Cells[header, c].Text));

        // One row per event, so the second event sits directly under the first.
        Assert.Equal(["Anomaly / Issue / Corrosion", "Object Identified / Anode"], new[] { header + 1, header + 2 }.Select(r => sheet.Cells[r, 3].Text));
        // Details holds the event notes and Data holds the GPS sentence logged at 5 seconds.
        Assert.Equal(("Site\\Leg A", "pitting", Gga), (sheet.Cells[header + 1, 2].Text, sheet.Cells[header + 1, 11].Text, sheet.Cells[header + 1, 12].Text));
    }

    [Fact]
    public async Task DataLogListsTheReadingsInTimeOrder()
    {
        var sheet = await WriteReportAsync(new DataLogReport { Name = ReportNames.DataLog }, []);

        Assert.Equal(ReportNames.DataLog, sheet.Name);
        int header = HeaderRow(sheet, "Log Start");
        Assert.Equal("GPS", sheet.Cells[header, 2].Text);
        Assert.Equal(("2025-05-03 10:00:05", Gga), (sheet.Cells[header + 1, 1].Text, sheet.Cells[header + 1, 2].Text));
        // The single reading fills one row; the row after it is empty.
        Assert.Equal(string.Empty, sheet.Cells[header + 2, 1].Text);
    }

    /// <summary>
    /// The reports screen's job: the chosen report for the client is written to the file the save
    /// dialog answers, in a folder it creates.
    /// </summary>
    [Fact]
    public async Task ReportsVMSavesTheChosenReportWhereTheFileDialogAnswers()
    {
        var context = new ProjectContext(new ProjectStoresFactory());
        await context.InitializeAsync(new DirectoryInfo(Path.Combine(folder.FullName, "Project")));
        context.Project.ProjectDetails.Name = "North Field";
        var dialog = new AnsweringFileDialog(Path.Combine(folder.FullName, "Reports", "log.xlsx"));
        // The project name is set on the context and the client on the view model, and both must
        // reach the written sheet.
        var reports = new ReportsVM(context, dialog) { Client = "Acme" };
        reports.SelectedFormat = reports.ReportFormats.Single(f => f.Name == ReportNames.AnomalyLog);

        // The command does not finish the file before returning, so the test polls for it below.
        reports.GenerateReportCmd.Execute(null);

        ExcelWorksheet? sheet = null;
        // Polls every 100 ms for up to 15 seconds; while the file is missing or unfinished,
        // opening it yields no sheet or throws, and the loop tries again.
        for (var end = DateTime.Now.AddSeconds(15); sheet is null && DateTime.Now < end; await Task.Delay(100))
        {
            try { sheet = new ExcelPackage(new FileInfo(dialog.Answer)).Workbook.Worksheets.SingleOrDefault(); } catch (Exception) { }
        }

        // The dialog is offered the chosen report's name as its default file name.
        Assert.Equal(ReportNames.AnomalyLog, dialog.DefaultFileName);
        Assert.NotNull(sheet);
        Assert.Equal((ReportNames.AnomalyLog, "Acme", "North Field"), (sheet.Name, sheet.Cells["A1"].Text, sheet.Cells["C3"].Text));
    }

    private sealed class AnsweringFileDialog(string answer) : IFileDialogService
    {
        public string Answer { get; } = answer;

        public string? DefaultFileName { get; private set; }

        /// <summary>
        /// Records the default name it was offered and always confirms with the fixed answer path,
        /// so the report is saved there without a user.
        /// </summary>
        public bool SaveFileDialog(out string fileName, string title, string defaultFileName, string filter, string defaultExtension)
        {
            DefaultFileName = defaultFileName;
            fileName = Answer;
            return true;
        }
    }
}
