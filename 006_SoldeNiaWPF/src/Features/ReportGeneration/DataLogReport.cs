/*
 * Writes a data log worksheet with column widths, a merged title, project details in label/value
 * pairs across A to D and a styled header. It then writes one row per data log entry in timestamp
 * order, with the timestamp in column A and the entry's text in merged cells B:D. Any exception is
 * written to the event log and is not rethrown.
 */
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.EventLogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    public class DataLogReport : IReportFormat
    {
        private readonly List<string> columnLabels = new()
        {
            "Log Start",
            "GPS",
        };

        private readonly List<int> columnWidths = new()
        {
            50,
            50,
        };

        public bool IncludeEvents { get; set; }

        public bool IncludePhotos { get; set; }

        public bool IncludeVideos { get; set; }

        public string Name { get; set; }

        public void Generate(FileInfo file, OfficeOpenXml.ExcelWorksheet sheet, IEnumerable<string> titles, Dictionary<string, string> projectDetails, IEnumerable<EventRecord> events, IEnumerable<OperationRecord> operations, IEnumerable<DataLog> data)
        {
            try
            {
                // fetch a character representing the count of columns for ExcelRange beginning at A. eg 1=A, 2=B, 3=C etc.
                string colStop = $"{(char)(64 + this.columnLabels.Count())}";
                // With two labels colStop is "B"; 27 labels would give "AA" and 28 "AB".
                if (this.columnLabels.Count() > 26) // ie beyond Z
                {
                    colStop = $"A{(char)(64 + this.columnLabels.Count() - 26)}"; // manipulate for e.g. AA, AB, AC etc
                }

                // Generate column widths from list
                for (int i = 0; i < this.columnWidths.Count; i++)
                {
                    sheet.Column(i + 1).Width = this.columnWidths[i];
                }

                // Add the first non-empty title to worksheet.
                var t = titles.ToArray();
                if (t.Length > 0)
                {
                    // The title fills A1:D1 as one merged cell; if every title is null or empty,
                    // the cell gets an empty string.
                    var range = sheet.Cells["A1:D1"];
                    range.Merge = true;
                    range.Style.Font.Size = 24;
                    range.Style.Font.Bold = true;
                    range.Value = t.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? string.Empty;
                }

                // Add data log project details to worksheet, 2 columns wide.
                int rowStart = 3;
                // Details alternate between the A/B and C/D column pairs, moving down a row after
                // every second one. Four details fill rows 3 and 4 and put the header at row 6,
                // while three put it at row 5.
                int colStart = 1;
                foreach (KeyValuePair<string, string> detail in projectDetails)
                {
                    sheet.SetValue(rowStart, colStart, $"{detail.Key}:");
                    sheet.Cells[rowStart, colStart].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;

                    sheet.SetValue(rowStart, colStart + 1, detail.Value);

                    if (colStart == 1)
                    {
                        colStart = 3;
                    }
                    else
                    {
                        colStart = 1;
                        rowStart++;
                    }
                }

                rowStart += 1;

                // Header styling spans A to colStop, so it always matches the number of labels.
                ReportPalette.ApplyColumnHeader(sheet.Cells[$"A{rowStart}:{colStop}{rowStart}"]);
                sheet.Row(rowStart).Height = 25;
                for (int i = 0; i < this.columnLabels.Count; i++)
                {
                    sheet.SetValue(rowStart, i + 1, this.columnLabels[i]);
                }

                int rowCounter = rowStart + 1;
                // Rows follow the sorted timestamps, not the order the data arrives in.
                foreach (DataLog dataLog in data.OrderBy(d => d.Timestamp))
                {
                    sheet.SetValue(rowCounter, 1, dataLog.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

                    sheet.Cells[$"B{rowCounter}:D{rowCounter}"].Merge = true;
                    sheet.SetValue(rowCounter, 2, dataLog.Data);

                    rowCounter++;
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so Generate returns normally and any
                // rows already written stay in the sheet.
                EventLogService.WriteEntry($"Exception writing log.\n{ex}", EventLogEntryType.Information, 1);
            }
        }
    }
}
