/*
 * Supplies the color names offered for overlay colors, with BGColors adding a "Transparent" choice
 * for backgrounds.
 */
using System.Collections.Generic;

namespace SymeBex.Overlay.Controls.Overlays
{
    public static class ColorsLibrary
    {
        public static List<string> BGColors
        {
            get
            {
                // Colors builds a new list on every read, so adding "Transparent" here never
                // changes later Colors results; BGColors has eleven entries ending in
                // "Transparent".
                var values = Colors;
                values.Add("Transparent");

                return values;
            }
        }

        /// <summary>
        /// Each read returns a fresh ten-item list, so one caller's changes never reach another
        /// caller.
        /// </summary>
        public static List<string> Colors => new List<string>
                                                 {
                                                     "Black",
                                                     "White",
                                                     "Red",
                                                     "Orange",
                                                     "Yellow",
                                                     "Lime",
                                                     "Green",
                                                     "Cyan",
                                                     "Blue",
                                                     "Purple"
                                                 };
    }
}
