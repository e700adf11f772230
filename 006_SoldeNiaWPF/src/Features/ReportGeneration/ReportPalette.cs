/*
 * Holds the report's shared colours as static fields parsed once from hex strings, plus two
 * helpers that apply them to EPPlus ranges. InspectionLogReport passes each background with its
 * matching foreground, so a cell's fill and text colour change together. ApplyColumnHeader uses
 * the header pair for the column titles.
 */
using System.Drawing;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    internal static class ReportPalette
    {
        public static readonly Color AnomalyBackground = ColorTranslator.FromHtml("#FEE2E2");

        public static readonly Color AnomalyForeground = ColorTranslator.FromHtml("#991B1B");

        public static readonly Color HeaderBackground = ColorTranslator.FromHtml("#1F2937");

        public static readonly Color HeaderForeground = Color.White;

        public static readonly Color PhotoBackground = ColorTranslator.FromHtml("#DCFCE7");

        public static readonly Color PhotoForeground = ColorTranslator.FromHtml("#166534");

        public static readonly Color VideoBackground = ColorTranslator.FromHtml("#FEF3C7");

        public static readonly Color VideoForeground = ColorTranslator.FromHtml("#92400E");

        public static readonly Color ZebraBackground = ColorTranslator.FromHtml("#F9FAFB");

        /// <summary>
        /// Applies the standard report header style: Dark background, white bold text, vertically centred.
        /// Does NOT merge cells - callers manage merging themselves.
        /// </summary>
        public static void ApplyColumnHeader(ExcelRange range)
        {
            // The pattern is set to Solid before the background colour because EPPlus refuses a
            // fill colour while the pattern type is none.
            range.Style.Fill.PatternType = ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(HeaderBackground);
            range.Style.Font.Color.SetColor(HeaderForeground);
            range.Style.Font.Bold = true;
            range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        }

        /// <summary>
        /// Applies a solid fill + optional foreground colour to a cell range.
        /// </summary>
        public static void ApplyFill(ExcelRange range, Color backgroundColor, Color? foregroundColor = null)
        {
            range.Style.Fill.PatternType = ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(backgroundColor);
            // Passing null leaves the range's existing font colour as it was.
            if (foregroundColor.HasValue)
                range.Style.Font.Color.SetColor(foregroundColor.Value);
        }
    }
}
