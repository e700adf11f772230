using OfficeOpenXml;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using System.IO;

namespace SoldeNia.WPF.Features.ReportGeneration;

/// <summary>
/// One kind of report: it writes the project details, events, file operations and data logs to
/// the sheet it is given.
/// </summary>
public interface IReportFormat
{
	string Name { get; }

	void Generate(FileInfo file, ExcelWorksheet sheet, IEnumerable<string> titles, Dictionary<string, string> projectDetails, IEnumerable<EventRecord> events, IEnumerable<OperationRecord> operations, IEnumerable<DataLog> data);
}
