using OfficeOpenXml;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    internal static class ExcelWorksheetExtensions
    {
        /// <summary>
        /// The formula of the cell, or null when the cell holds none.
        /// </summary>
        public static string? GetFormulaRange(this ExcelWorksheet sheet, int row, int column)
        {
            var formula = sheet.Cells[row, column].Formula;
            return string.IsNullOrEmpty(formula) ? null : formula;
        }
    }
}
