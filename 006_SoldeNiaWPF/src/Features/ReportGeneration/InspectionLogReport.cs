/*
 * Builds an inspection log worksheet with a title block, project details two to a row, a colour
 * key, a header row, and then one row per event or recording/image operation in time order.
 * Generate sorts the three inputs by timestamp and calls the section writers in a fixed order.
 * Each writer returns the row it ended on, so the next section starts below it. WriteRows merges
 * events and operations like a two-way merge. It tracks the current video start to fill Video Time
 * and looks up the latest data log for the Data column. The three Include flags decide which rows,
 * links and key entries appear.
 */
using System.Text.RegularExpressions;
using System.Drawing;
using System.Globalization;
using System.IO;
using OfficeOpenXml;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    public class InspectionLogReport : IReportFormat
    {
        /// <summary>
        /// Header text for each column in sheet order: entry i is written to column i + 1, and the
        /// count of twelve gives the last column letter "L". The row writers use fixed column
        /// numbers (1 time, 2 plan, 3 type, 4 video time, 11 details, 12 data). Channel links land
        /// in column 4 + channel. Reordering this list alone would therefore put values under the
        /// wrong headers.
        /// </summary>
        private readonly List<string> columnLabels = ["Time", "Project Plan", "Event Type", "Video Time", "Dive Flag", "ID", "Ruler", "Calipers", "Depth", "NDT", "Details", "Data"];

        /// <summary>
        /// Widths are paired with columnLabels by index, so the two lists are kept in step. Column
        /// 11 (Details) gets the widest width, 100.
        /// </summary>
        private readonly List<int> columnWidths = [22, 30, 26, 12, 12, 14, 16, 16, 12, 30, 100, 12];

        /// <summary>
        /// IncludeEvents controls event rows and the Anomaly key entry. IncludeVideos and
        /// IncludePhotos act through ShouldSkipService on recording and image cells, and they also
        /// gate the key swatches.
        /// </summary>
        public bool IncludeEvents { get; set; } = true;
        public bool IncludePhotos { get; set; } = true;
        public bool IncludeVideos { get; set; } = true;

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Writes the application's inspection log report into the given Excel worksheet.
        /// </summary>
        public void Generate(FileInfo file, ExcelWorksheet sheet, IEnumerable<string> titles, Dictionary<string, string> projectDetails, IEnumerable<EventRecord> events, IEnumerable<OperationRecord> operations, IEnumerable<DataLog> data)
        {
            // The section writers run in this order because each one starts from the row the
            // previous one returned. With six project details, WriteProjectDetails returns 6, the
            // key goes on row 8, the headers on row 10 and data starts on row 11. Any exception is
            // logged and ends writing, leaving whatever was already written in the sheet.
            try
            {
                // Sort providers into chronological order.
                var eventList = events.OrderBy(x => x.Timestamp).ToList();
                var operationList = operations.OrderBy(x => x.Timestamp).ToList();
                // All three lists must be ascending. WriteRows merges events and operations by
                // index, and GetData takes the last log at or before a time.
                var dataList = data.OrderBy(x => x.Timestamp).ToList();
                // Determine the last column label
                var lastCol = GetColumnName(columnLabels.Count);
                // Set column widths
                WriteColumnWidths(sheet);
                // Write title and sub-title
                WriteTitles(sheet, titles);
                // Write project details
                var row = WriteProjectDetails(sheet, projectDetails);
                // Write legend
                row = WriteKey(sheet, row);
                // Write column headers
                row = WriteColumnHeaders(sheet, row, lastCol);
                // Write Provider and log data (in time order)
                WriteRows(file, sheet, eventList, operationList, dataList, row + 1, lastCol);
            }
            catch (Exception e)
            {
                EventLogService.WriteEntry($"Exception writing log line\n{e}", System.Diagnostics.EventLogEntryType.Information, 1);
            }
        }

        /// <summary>
        /// Parse the camera index from the video recording operation string.
        /// </summary>
        private static int GetChannelIndex(OperationRecord record)
        {
            // Reads the last character of Service as the channel digit. A service ending in "2"
            // gives 2, which later places its link in column 6 (F). A non-digit last character
            // yields 0, and so does an empty string, because LastOrDefault then gives '\0'.
            if (!int.TryParse(record.Service.LastOrDefault().ToString(), out int i)) return 0;
            return i;
        }

        /// <summary>
        /// Parses the application name (without the operation instance) from the operation string.
        /// </summary>
        private static string GetServiceName(OperationRecord record)
        {
            // Takes the first run of non-colon characters that is followed by a colon, so
            // "Recording:2" gives "Recording". A service with no colon is returned whole.
            var match = Regex.Match(record.Service, @"([^:]+):");
            if (!match.Success) return record.Service;
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Determines the Excel spreadsheet column name from a given number.
        /// </summary>
        private static string GetColumnName(int columnNumber)
        {
            // Uses bijective base 26, where A is 1 and there is no zero digit. For 12: modulo 11
            // gives L, then the dividend becomes 0, so the result is "L". For 28: modulo 1 gives
            // B, the dividend becomes (28 - 1) / 26 = 1, then modulo 0 gives A, so the result is
            // "AB". Zero or a negative number returns an empty string.
            int dividend = columnNumber;
            string columnName = string.Empty;

            // Repeatedly calculate remainder when dividing by 26 (number of letters in English alphabet),
            // prepend corresponding letter to column string and divide result to find next letter index.
            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo) + columnName;
                dividend = (dividend - modulo) / 26;
            }

            return columnName;
        }

        /// <summary>
        /// Returns the Data of the newest log at or before the timestamp, so a row shows the
        /// reading in force when it happened. With logs at 10:00 and 10:05, a 10:03 row gets the
        /// 10:00 value. A 09:59 row gets empty text from the early check, which also stops Last
        /// from throwing when no log qualifies.
        /// </summary>
        private static string GetData(IReadOnlyList<DataLog> data, DateTimeOffset timestamp)
        {
            if (data.Count == 0 || timestamp < data[0].Timestamp)
                return string.Empty;
            return data.Last(x => x.Timestamp <= timestamp).Data;
        }

        private static bool IsImageOperation(OperationRecord operation)
        {
            // Framegrab saves and stills both count as images. The service is matched by substring
            // and the description by exact text.
            return (operation.Service.Contains("Framegrab") && operation.Description == "File Saved")
                || (operation.Service.Contains("Still") && operation.Description == "Still Taken");
        }

        private static bool IsNearbyImageOperation(EventRecord eventRecord, OperationRecord? operation)
        {
            // The two-second window applies in both directions. An image taken up to two seconds
            // before or after an event can therefore be attached to that event's row.
            return operation != null
                && Math.Abs((eventRecord.Timestamp - operation.Timestamp).TotalMilliseconds) < 2000
                && IsImageOperation(operation);
        }

        /// <summary>
        /// The three recording tests share the substring match on "Recording" and differ only in
        /// the exact description.
        /// </summary>
        private static bool IsRecordingCompleted(OperationRecord operation)
        {
            return operation.Service.Contains("Recording") && operation.Description == "File Completed";
        }

        private static bool IsRecordingSplit(OperationRecord operation)
        {
            return operation.Service.Contains("Recording") && operation.Description == "File Split";
        }

        private static bool IsRecordingStarted(OperationRecord operation)
        {
            return operation.Service.Contains("Recording") && operation.Description == "File Started";
        }

        /// <summary>
        /// Writes all the project detail items to the cells
        /// </summary>
        private static int WriteProjectDetails(ExcelWorksheet sheet, Dictionary<string, string> details)
        {
            // Details start on row 3, below the titles, as label/value pairs in B:C and then D:E,
            // two per row. The returned row is the one after the last full pair, or the row
            // holding a lone last item. Six details return 6, five return 5, and an empty
            // dictionary returns 3.
            int row = 3;
            int col = 2;
            foreach (var detail in details)
            {
                sheet.SetValue(row, col, detail.Key + ":");
                sheet.Cells[row, col].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
                sheet.SetValue(row, col + 1, detail.Value);
                // Do two across then down one.
                if (col == 2) col = 4;
                else
                {
                    col = 2;
                    row++;
                }
            }

            return row;
        }

        private void AddEvent(ExcelWorksheet sheet, int row, EventRecord record, DateTimeOffset videoStartTime, IReadOnlyList<DataLog> data)
        {
            // Times use a fixed invariant format, so the sheet reads the same whatever the
            // machine's culture.
            sheet.SetValue(row, 1, record.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sheet.SetValue(row, 2, record.ProjectPlanItem ?? "");
            string eventName = record.Category + " / " + record.EventName;
            // Trim removes the separator at either end when Category or EventName is empty. For
            // example, " / Dive" becomes "Dive".
            sheet.SetValue(row, 3, eventName.Trim(' ', '/'));
            // Column 4 gets an offset only while a video start is set. An event 90 seconds after a
            // start shows 00:01:30.
            if (videoStartTime > DateTimeOffset.MinValue)
                sheet.SetValue(row, 4, (record.Timestamp - videoStartTime).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
            sheet.SetValue(row, 11, record.Data);
            sheet.SetValue(row, 12, GetData(data, record.Timestamp));
            // The fill spans A:L, which covers all twelve columns.
            if (record.Category.Contains("Anomaly"))
                ReportPalette.ApplyFill(sheet.Cells[$"A{row}:L{row}"], ReportPalette.AnomalyBackground, ReportPalette.AnomalyForeground);
        }

        private bool AddImage(FileInfo file, ExcelWorksheet sheet, int row, int channel, OperationRecord record, DateTimeOffset videoStartTime)
        {
            // Every write here passes "Still", so nothing is written when photos are excluded. The
            // result tells WriteRows whether to finish the row with its timestamp and data.
            bool modified = false;
            modified |= WriteOperationValue(sheet, row, 3, "Captured Image", "Still");
            if (videoStartTime > DateTimeOffset.MinValue)
                modified |= WriteOperationValue(sheet, row, 4, (record.Timestamp - videoStartTime).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture), "Still");
            modified |= AddImageLink(file, sheet, row, channel, record);
            return modified;
        }
        
        private bool AddImageLink(FileInfo file, ExcelWorksheet sheet, int row, int channel, OperationRecord record)
        {
            bool modified = false;
            // The link goes in column 4 + channel; channel 1 lands in E, inside the E:J span that
            // the key labels Photo. The fill is applied even when Data is empty and there is no
            // link, under the same condition that shows the Photo key.
            if (!string.IsNullOrEmpty(record.Data))
                modified |= WriteOperationFormula(file, sheet, row, 4 + channel, record, $"ph{channel}", "Still");
            // Color any captured still if the user wants to see events/pictures
            if (IncludePhotos && (IncludeVideos || IncludeEvents))
                ReportPalette.ApplyFill(sheet.Cells[row, 4 + channel], ReportPalette.PhotoBackground, ReportPalette.PhotoForeground);
            return modified;
        }

        /// <summary>
        /// Decides whether to skip writing specific services to the report.
        /// </summary>
        private bool ShouldSkipService(string service)
        {
            // Callers pass a fixed category ("Recording" or "Still") rather than the parsed
            // service name. This lets one flag gate every cell of a given kind.
            return service == "Recording" && !IncludeVideos ||
                   service == "Framegrab" && !IncludePhotos ||
                   service == "Still" && !IncludePhotos;
        }

        private int WriteColumnHeaders(ExcelWorksheet sheet, int headerRow, string lastCol)
        {
            // Increment by two
            headerRow += 2;
            // The +2 above leaves one blank row under the key. The header style spans A to
            // lastCol, for example A10:L10 when the key is on row 8.
            ReportPalette.ApplyColumnHeader(sheet.Cells[$"A{headerRow}:{lastCol}{headerRow}"]);
            sheet.Row(headerRow).Height = 25;
            for (int i = 0; i < columnLabels.Count; i++)
                sheet.SetValue(headerRow, i + 1, columnLabels[i]);
            return headerRow;
        }

        private void WriteColumnWidths(ExcelWorksheet sheet)
        {
            // Column numbers in EPPlus start at 1, hence i + 1.
            for (int i = 0; i < columnWidths.Count; i++)
                sheet.Column(i + 1).Width = columnWidths[i];
        }

        private int WriteKey(ExcelWorksheet sheet, int headerRow)
        {
            // Increment by two
            headerRow += 2;
            // The key row sits two below the project details. Swatches go in C (video), D
            // (anomaly) and a merged E:J (photo). The photo swatch appears only alongside video or
            // events, which matches the colouring rule in AddImageLink.
            sheet.Cells[$"B{headerRow}"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
            sheet.SetValue(headerRow, 2, "Key:");
            if (IncludeVideos)
            {
                ReportPalette.ApplyFill(sheet.Cells[$"C{headerRow}"], ReportPalette.VideoBackground, ReportPalette.VideoForeground);
                sheet.SetValue(headerRow, 3, "New Video");
            }
            if (IncludeEvents)
            {
                ReportPalette.ApplyFill(sheet.Cells[$"D{headerRow}"], ReportPalette.AnomalyBackground, ReportPalette.AnomalyForeground);
                sheet.SetValue(headerRow, 4, "Anomaly");
            }
            if (IncludePhotos)
            {
                if (IncludeVideos || IncludeEvents)
                {
                    var range = sheet.Cells[$"E{headerRow}:J{headerRow}"];
                    range.Merge = true;
                    ReportPalette.ApplyFill(range, ReportPalette.PhotoBackground, ReportPalette.PhotoForeground);
                    sheet.SetValue(headerRow, 5, "Photo");
                }
            }

            return headerRow;
        }

        private bool WriteOperationFormula(FileInfo file, ExcelWorksheet sheet, int row, int col, OperationRecord record, string linkText, string service)
        {
            // The link target is relative to the report's folder. With Data "media\a.jpg" the cell
            // holds HYPERLINK("media\a.jpg", "ph1"). When Data is null, the path is the folder
            // itself and the relative path becomes ".".
            if (ShouldSkipService(service)) return false;
            var folder = file.DirectoryName ?? file.FullName;
            var path = Path.Combine(folder, record.Data ?? string.Empty);
            var relativePath = Path.GetRelativePath(folder, path);
            sheet.Cells[row, col].Formula = $"HYPERLINK(\"{relativePath}\", \"{linkText}\")";
            return true;
        }

        private bool WriteOperationValue(ExcelWorksheet sheet, int row, int col, string value, string service)
        {
            if (ShouldSkipService(service)) return false;
            sheet.SetValue(row, col, value);
            return true;
        }

        private void WriteRows(FileInfo file, ExcelWorksheet sheet, IReadOnlyList<EventRecord> events, IReadOnlyList<OperationRecord> operations, IReadOnlyList<DataLog> data, int startRow, string lastCol)
        {
            // lastDescription and lastTime describe the last operation that actually wrote a row,
            // and they drive both same-row grouping and the five-second new-video test.
            // videoStartTime stays MinValue while no video is running, which leaves Video Time
            // blank. The recording flag is set after a completion, so the next item clears the
            // start time unless that item is another completion.
            int row = startRow;
            int eventIndex = 0;
            int operationIndex = 0;
            DateTimeOffset videoStartTime = DateTimeOffset.MinValue;
            bool recording = false;
            string lastDescription = string.Empty;
            DateTimeOffset lastTime = DateTimeOffset.MinValue;
            // Write rows while there is anything left to write
            while (eventIndex < events.Count || operationIndex < operations.Count)
            {
                // Get next unwritten event or operation
                var record = eventIndex < events.Count ? events[eventIndex] : null;
                var operation = operationIndex < operations.Count ? operations[operationIndex] : null;
                // Get the timestamps or set to maximum value if there is none
                var recordTime = record?.Timestamp ?? DateTimeOffset.MaxValue;
                var operationTime = operation?.Timestamp ?? DateTimeOffset.MaxValue;
                bool written = false;
                // Write event and matching image operations if event happened at or before next operation start time
                if (record != null && (recordTime <= operationTime || IsNearbyImageOperation(record, operation)))
                {
                    // Stop recording, if required.
                    if (recording)
                    {
                        videoStartTime = DateTimeOffset.MinValue;
                        recording = false;
                    }
                    // Only write events if the user opted in.
                    if (IncludeEvents)
                    {
                        AddEvent(sheet, row, record, videoStartTime, data);
                        written = true;
                        // Write any images that go with that event
                        while (operationIndex < operations.Count && IsNearbyImageOperation(record, operations[operationIndex]))
                        {
                            var image = operations[operationIndex];
                            var imageChannel = GetChannelIndex(image);
                            // Add a link to the images
                            AddImageLink(file, sheet, row, imageChannel, image);
                            // Move on to the next operation
                            operationIndex++;
                        }
                    }
                    // Use the next event
                    eventIndex++;
                    // If an event was written, increment the row
                    if (written) row++;
                }
                // Write operation
                else
                {
                    if (operation == null) break;
                    bool wroteRepeat = false;
                    // Get the channel and service for this operation
                    int channel = GetChannelIndex(operation);
                    string service = GetServiceName(operation);
                    // Move back if we're trying to write multiple images/videos in a 500ms (or less) period
                    if (lastDescription == operation.Description && operation.Timestamp - lastTime < TimeSpan.FromMilliseconds(500)
                        && channel != 0 && sheet.GetFormulaRange(row-1, 4+channel) == null)
                    {
                        row--;
                    }
                    // Stop recording and write link
                    if (IsRecordingCompleted(operation))
                    {
                        // Writes the Stopped text, the elapsed time since the current
                        // videoStartTime and a vid link. Setting recording lets the next event or
                        // non-completion operation clear the start time. A second completion
                        // straight after, such as one from another channel, still measures from
                        // the same start.
                        wroteRepeat |= WriteOperationValue(sheet, row, 3, $"Stopped {service}", "Recording");
                        wroteRepeat |= WriteOperationValue(sheet, row, 4, (operation.Timestamp - videoStartTime).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture), "Recording");
                        wroteRepeat |= WriteOperationFormula(file, sheet, row, 4 + channel, operation, $"vid{channel}", "Recording");
                        recording = true;
                    }
                    // Stop recording if still recording
                    else if (recording)
                    {
                        videoStartTime = DateTimeOffset.MinValue;
                        recording = false;
                    }
                    // Start recording (to this file or new file on split) and write link
                    if (IsRecordingStarted(operation) || IsRecordingSplit(operation))
                    {
                        // Open a new line and color it blue
                        if (IncludeVideos)
                        {
                            // A highlighted row that is otherwise blank marks a new video when no
                            // start is active or more than five seconds have passed since the last
                            // written operation. The Started or Split text then goes on the row
                            // below. A start or split arriving within five seconds while a video
                            // is active gets no marker.
                            if (videoStartTime == DateTimeOffset.MinValue || operation.Timestamp - lastTime > TimeSpan.FromSeconds(5))
                            {
                                ReportPalette.ApplyFill(sheet.Cells[$"A{row}:{lastCol}{row}"], ReportPalette.VideoBackground, ReportPalette.VideoForeground);
                                row++;
                            }
                        }
                        // This resets the offset origin, so later rows and the Stopped row show
                        // time since this start or split. This row itself shows 00:00:00.
                        videoStartTime = operation.Timestamp;
                        string verb = IsRecordingStarted(operation) ? "Started" : "Split";
                        wroteRepeat |= WriteOperationValue(sheet, row, 3, $"{verb} {service}", "Recording");
                        wroteRepeat |= WriteOperationValue(sheet, row, 4, "00:00:00", "Recording");
                        wroteRepeat |= WriteOperationFormula(file, sheet, row, 4 + channel, operation, $"vid{channel}", "Recording");
                    }

                    if (IsImageOperation(operation))
                    {
                        // Images take the current video start, so a still captured during a
                        // recording shows its offset in Video Time.
                        wroteRepeat |= AddImage(file, sheet, row, channel, operation, videoStartTime);
                    }
                    // If we wrote anything -- add common columns
                    if (wroteRepeat)
                    {
                        // Only rows that actually received output get a timestamp and data value
                        // and move the row on. A skipped operation leaves the row free and does
                        // not update lastDescription or lastTime.
                        sheet.SetValue(row, 1, operation.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        sheet.SetValue(row, 12, GetData(data, operation.Timestamp));
                        lastDescription = operation.Description;
                        lastTime = operation.Timestamp;
                        row++;
                    }
                    // The index advances whether or not the operation produced output, so each
                    // operation is visited once.
                    operationIndex++;
                }
            }
        }

        private void WriteTitles(ExcelWorksheet sheet, IEnumerable<string> titles)
        {
            // Only the first two titles are used: the title goes in A1 and the subtitle in C1,
            // both 24 pt bold. Extra entries are ignored, and an empty sequence writes nothing.
            var items = titles.ToArray();
            if (items.Length > 0)
            {
                ExcelRange title = sheet.Cells["A1"];
                title.Style.Font.Size = 24;
                title.Style.Font.Bold = true;
                title.Value = items[0];
            }
            if (items.Length > 1)
            {
                ExcelRange subtitle = sheet.Cells["C1"];
                subtitle.Style.Font.Size = 24;
                subtitle.Style.Font.Bold = true;
                subtitle.Value = items[1];
            }
        }
    }
}
