/*
 * Fills an Excel worksheet with an anomaly log: column widths, up to two titles, project details
 * in label/value pairs, a nineteen-column header, then two merged rows per anomaly event. Events
 * and operation records are walked together, one enumerator each, and the item with the earlier
 * timestamp is taken next. Operation records get no rows of their own. Video "File Started" and
 * "File Completed" records set the recording start time and the per-channel video files that later
 * anomaly rows link to. Still-image records add photo links to the row pair written last.
 */
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    public class AnomalyLogReport : IReportFormat
    {
        /// <summary>
        /// Header text in column order from A to S; the row-writing code addresses the same
        /// positions by number, e.g. Notes is column 16 (P) and GPS is column 19 (S).
        /// </summary>
        private readonly List<string> columnLabels = new()
        {
            "Timestamp",
            "Event",
            "Anomaly",
            "Duration",
            "Video 1",
            "Video 2",
            "Video 3",
            "Video 4",
            "Video 5",
            "Log Start",
            "Photo 1",
            "Photo 2",
            "Photo 3",
            "Photo 4",
            "Photo 5",
            "Notes",
            "Latitude",
            "Longitude",
            "GPS"
        };

        /// <summary>
        /// One width per column from A onward.
        /// </summary>
        private readonly List<int> columnWidths = new()
        {
            22,
            30,
            40,
            14,
            20,
            20,
            20,
            20,
            20,
            50,
            20,
            20,
            20,
            20,
            20,
            50,
            10,
            10,
            75
        };

        public bool IncludeEvents { get; }

        public bool IncludePhotos { get; }

        public bool IncludeVideos { get; }

        public string Name { get; set; }

        /// <summary>
        /// Writes everything into the given sheet starting at A1; file is used only for its folder,
        /// which anchors the link paths. events, operations and data are enumerated more than once,
        /// since Any, First and Last are called on them inside the loop.
        /// </summary>
        public void Generate(FileInfo file, OfficeOpenXml.ExcelWorksheet sheet, IEnumerable<string> titles, Dictionary<string, string> projectDetails, IEnumerable<EventRecord> events, IEnumerable<OperationRecord> operations, IEnumerable<DataLog> data)
        {
            try
            {
                // Generate column widths from list
                for (int i = 0; i < this.columnWidths.Count; i++)
                {
                    sheet.Column(i + 1).Width = this.columnWidths[i];
                }

                // Add title to worksheet. Up to 2 titles supported.
                var t = titles.ToArray();
                // The first title goes to A1 and the second to C1; any titles beyond two are
                // ignored.
                if (t.Length > 0)
                {
                    var range = sheet.Cells["A1"];
                    range.Style.Font.Size = 24;
                    range.Style.Font.Bold = true;
                    range.Value = t[0];
                }

                if (t.Length > 1)
                {
                    var range = sheet.Cells["C1"];
                    range.Style.Font.Size = 24;
                    range.Style.Font.Bold = true;
                    range.Value = t[1];
                }

                // Add data log project details to worksheet, 2 columns wide.
                int rowStart = 3;
                // Each detail takes a right-aligned label cell and a value cell, alternating
                // between B/C and D/E and moving down a row after every second detail; three
                // details land in B3:C3, D3:E3 and B4:C4.
                int colStart = 2;
                foreach (KeyValuePair<string, string> detail in projectDetails)
                {
                    sheet.SetValue(rowStart, colStart, $"{detail.Key}:");
                    sheet.Cells[rowStart, colStart].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;

                    sheet.SetValue(rowStart, colStart + 1, detail.Value);

                    if (colStart == 2)
                    {
                        colStart = 4;
                    }
                    else
                    {
                        colStart = 2;
                        rowStart++;
                    }
                }

                // Three details leave rowStart at 4, so the header goes to row 6; four leave it at
                // 5, so the header goes to row 7.
                rowStart += 2;

                // Header styling covers A to N only, while the labels below run across nineteen
                // columns.
                ReportPalette.ApplyColumnHeader(sheet.Cells[$"A{rowStart}:N{rowStart}"]);
                sheet.Row(rowStart).Height = 25;
                for (int i = 0; i < this.columnLabels.Count; i++)
                {
                    sheet.SetValue(rowStart, i + 1, this.columnLabels[i]);
                }

                var eventEnumerator = events.GetEnumerator();
                // Each enumerator is set to null once it has no more items, so Current is never
                // read past the end, and the loop below treats null as exhausted.
                if (!eventEnumerator.MoveNext())
                {
                    eventEnumerator = null;
                }

                var operationEnumerator = operations.GetEnumerator();
                if (!operationEnumerator.MoveNext())
                {
                    operationEnumerator = null;
                }

                rowStart++;
                bool finished = false;
                // MinValue means no video file has started yet; each video "File Started" record
                // replaces it, and it is the zero point of the Duration column.
                DateTimeOffset start = DateTimeOffset.MinValue;
                bool startFileFlagged = false;
                // Indexed directly by the channel number parsed from the service name; only slots
                // 1 to 5 are shown, as links in columns E to I.
                FileInfo[] videoFiles = new FileInfo[7];

                // Merges the range, centres it vertically and writes the value into its top-left
                // cell; every anomaly field uses a two-row range, so each anomaly occupies a row
                // pair.
                var setRange = (OfficeOpenXml.ExcelRange range, object value) =>
                {
                    range.Merge = true;
                    range.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    sheet.SetValue(range.Start.Row, range.Start.Column, value);
                };

                // Returns empty when there is no data or dt is before the first item, otherwise
                // the Data of the last item timestamped at or before dt; with entries at 10:00 and
                // 10:05, dt 10:03 gives the 10:00 entry and 09:59 gives an empty string.
                var getDataValue = (DateTimeOffset dt) =>
                {
                    if (data.Any())
                    {
                        if (dt >= data.First().Timestamp)
                        {
                            return data.Last(d => d.Timestamp <= dt).Data;
                        }

                        return string.Empty;
                    }

                    return string.Empty;
                };

                // The link target is written relative to the report's folder, and the cell is
                // tinted by operation ("Image" or "Video"); callers here ignore the return value.
                var setLink = (int row, int col, string url, string operation, string linkText) =>
                {
                    var relativePath = Path.GetRelativePath(
                            file.DirectoryName ?? file.FullName,
                            url ?? string.Empty);

                    var cell = sheet.Cells[row, col];
                    if (operation == "Image")
                    {
                        ReportPalette.ApplyFill(
                            sheet.Cells[row, col],
                            ReportPalette.PhotoBackground,
                            ReportPalette.PhotoForeground);
                    }

                    if (operation == "Video")
                    {
                        ReportPalette.ApplyFill(
                            sheet.Cells[row, col],
                            ReportPalette.VideoBackground,
                            ReportPalette.VideoForeground);
                    }

                    cell.Formula = $"HYPERLINK(\"{relativePath}\", \"{linkText}\")";

                    return true;
                };

                // Events and operations are merged in timestamp order, as not all operations are captured as events.
                while (!finished)
                {
                    // MaxValue stands for an exhausted or empty source, so the other source wins
                    // the comparison below.
                    var ed = events.Any() ? eventEnumerator?.Current?.Timestamp ?? DateTimeOffset.MaxValue : DateTimeOffset.MaxValue;
                    var od = operations.Any() ? operationEnumerator?.Current?.Timestamp ?? DateTimeOffset.MaxValue : DateTimeOffset.MaxValue;
                    if (eventEnumerator?.Current == null && operationEnumerator?.Current == null)
                    {
                        finished = true;
                        continue;
                    }

                    if (ed == DateTimeOffset.MaxValue && od == DateTimeOffset.MaxValue)
                    {
                        finished = true;
                        continue;
                    }

                    if (ed < od)
                    {
                        if (startFileFlagged)
                        {
                            start = DateTimeOffset.MinValue;
                            startFileFlagged = false;
                        }

                        // Events whose category lacks "Anomaly" are skipped without using a row.
                        if ((eventEnumerator?.Current?.Category.Contains("Anomaly") ?? false) == false)
                        {
                            if (eventEnumerator?.MoveNext() != true) eventEnumerator = null;
                            continue;
                        }

                        setRange(sheet.Cells[rowStart, 1, rowStart + 1, 1], eventEnumerator?.Current.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        setRange(sheet.Cells[rowStart, 2, rowStart + 1, 2], eventEnumerator?.Current.ProjectPlanItem);
                        setRange(sheet.Cells[rowStart, 3, rowStart + 1, 3], $"{eventEnumerator?.Current.Category} / {eventEnumerator?.Current.EventName}");

                        // Duration is filled only once a video start is known; an anomaly 90
                        // seconds after a File Started record shows 00:01:30.
                        if (start > DateTimeOffset.MinValue)
                        {
                            setRange(sheet.Cells[rowStart, 4, rowStart + 1, 4], (eventEnumerator?.Current.Timestamp - start)?.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
                        }

                        if (videoFiles.Any(v => v != null))
                        {
                            // Video links go on the first row of the pair only, labelled vid1 to
                            // vid5.
                            for (int i = 1; i < 6; i++)
                            {
                                if (videoFiles[i] != null)
                                {
                                    setLink(rowStart, 4 + i, videoFiles[i].FullName, "Video", $"vid{i}");
                                }
                            }
                        }

                        setRange(sheet.Cells[rowStart, 16, rowStart + 1, 16], eventEnumerator?.Current.Data);

                        string gpsData = getDataValue(eventEnumerator?.Current.Timestamp ?? DateTimeOffset.MinValue);
                        setRange(sheet.Cells[rowStart, 19, rowStart + 1, 19], gpsData);

                        // These two cells are merged even when no GGA sentence matches, so every
                        // row pair has the same layout.
                        sheet.Cells[rowStart, 17, rowStart + 1, 17].Merge = true;
                        sheet.Cells[rowStart, 18, rowStart + 1, 18].Merge = true;

                        // example: $GPGGA,213440.800,5150.2576,S,06007.5978,E,1,,,16.7,M,,,,*69
                        var match = Regex.Match(gpsData, @"(\$\w\wGGA),([^,]+),([^,]+),([^,]+),([^,]+),([^,]+),([^,]+)");
                        // Groups 3 to 6 are latitude, N/S, longitude and E/W; south and west get a
                        // leading minus, and the values keep the sentence's degree-minute form, so
                        // the example above gives -5150.2576 and 06007.5978.
                        if (match.Success)
                        {
                            setRange(sheet.Cells[rowStart, 17, rowStart + 1, 17], $"{(match.Groups[4].Value == "S" ? "-" : string.Empty)}{match.Groups[3].Value}");
                            setRange(sheet.Cells[rowStart, 18, rowStart + 1, 18], $"{(match.Groups[6].Value == "W" ? "-" : string.Empty)}{match.Groups[5].Value}");
                        }

                        if (eventEnumerator?.MoveNext() != true) eventEnumerator = null;
                    }

                    // The operation branch ends with continue, so operations never advance the
                    // row; after an event, this test fails because ed still holds the written
                    // event's timestamp.
                    if (od < ed)
                    {
                        string serviceType = string.Empty;
                        if (operationEnumerator?.Current?.Service.Contains("Recording") == true)
                        {
                            serviceType = "Video";
                        }

                        // A service matching both checks ends as Image, since this test runs last.
                        if (operationEnumerator?.Current?.Service.Contains("Still") == true || operationEnumerator?.Current?.Service.Contains("Framegrab") == true)
                        {
                            serviceType = "Image";
                        }

                        // Stays 0 when the service has no "Ch" followed by digits.
                        int channelNumber = 0;
                        var match = Regex.Match(operationEnumerator?.Current?.Service ?? string.Empty, @"Ch(\d+)");
                        if (match.Success)
                        {
                            _ = int.TryParse(match.Groups[1].Value, out channelNumber);
                        }

                        string absolutePath = Path.Combine(file.DirectoryName ?? string.Empty, operationEnumerator?.Current.Data ?? string.Empty);
                        // Path.Combine is empty only when both the folder and the operation data
                        // are empty, and such records are skipped.
                        if (string.IsNullOrEmpty(absolutePath))
                        {
                            if (operationEnumerator?.MoveNext() != true) operationEnumerator = null;
                            continue;
                        }

                        // A completed file clears every channel, so later anomalies carry no video
                        // links until the next File Started, while start is kept and Duration
                        // keeps counting from it.
                        if (serviceType == "Video" && operationEnumerator?.Current?.Description == "File Completed")
                        {
                            videoFiles = new FileInfo[7];
                        }

                        if (serviceType == "Video" && operationEnumerator?.Current?.Description == "File Started")
                        {
                            start = operationEnumerator.Current.Timestamp;
                            videoFiles[channelNumber] = new FileInfo(absolutePath);
                        }

                        if (serviceType == "Image" && channelNumber > 0 && operationEnumerator?.Current.Data != null)
                        {
                            // rowStart - 1 is the lower row of the anomaly pair written most
                            // recently; photos go in column 10 + channel, K to O for channels 1 to
                            // 5.
                            setLink(rowStart - 1, 10 + channelNumber, absolutePath, serviceType, $"ph{channelNumber}");
                        }

                        if (operationEnumerator?.MoveNext() != true) operationEnumerator = null;

                        continue;
                    }

                    // move to next row
                    rowStart += 2;
                }
            }
            catch (Exception)
            {
                // The caller logs the failure and saves nothing, so a half-written sheet is not
                // passed off as the whole report.
                throw;
            }
        }
    }
}
