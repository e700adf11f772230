/*
 * Keeps up to sixteen text lines, indexes 0 to MaxLine, as character-generator text items, one
 * item per index and named after it. The lines array records which items exist: a non-null entry
 * means the item was added. OverlayText uses this to change an existing item's text in place
 * rather than add a second one, and ClearOverlays removes only the items that exist.
 */
using MLCHARGENLib;
using System;
using System.Drawing;

namespace SoldeNia.Nexus
{
    /// <summary>
    /// Writes the text lines the survey program sends onto the channel's video, as named text
    /// items of the character generator, one per line.
    /// </summary>
    public class NexusOverlayer
    {
        public const int MaxLine = 15;
        private const int LineHeight = 30;

        private readonly CoMLCharGenClass chargen;
        /// <summary>
        /// MaxLine + 1 slots, because every index from 0 through 15 is valid.
        /// </summary>
        private readonly string[] lines = new string[MaxLine + 1];

        public NexusOverlayer(INexusPreview preview, CoMLCharGenClass chargen)
        {
            Preview = preview;
            this.chargen = chargen;
        }

        public INexusPreview Preview { get; }

        /// <summary>
        /// Returns a copy, so callers cannot change the record of which items exist.
        /// </summary>
        public string[] Lines => (string[])lines.Clone();

        public void ClearOverlays()
        {
            for (int line = 0; line <= MaxLine; line++)
            {
                if (lines[line] != null)
                {
                    chargen.RemoveItem(ItemName(line), 0);
                    lines[line] = null;
                }
            }
        }

        public void OverlayText(int line, string text)
        {
            if (line < 0 || line > MaxLine)
            {
                throw new ArgumentOutOfRangeException(nameof(line), $"Line must be 0 to {MaxLine}.");
            }

            string name = ItemName(line);
            if (lines[line] != null)
            {
                // Reads the current props so that only the text changes, while the colour, font
                // and outline set when the item was added stay as they are.
                chargen.TextGetProps(name, out CG_TEXT_PROPS props);
                props.bsTextString = text;
                chargen.TextSetProps(name, ref props, 1, 0);
            }
            else
            {
                var props = new CG_TEXT_PROPS
                {
                    bsTextString = text,
                    nTextColor = ColorTranslator.FromHtml("#FFFFFF").ToArgb(),
                    nFontHeight = 14,
                    nOutlineColor = 0,
                    dblOutlineWidth = 2
                };
                chargen.AddNewTextItem(props, 0, line * LineHeight, 0, 1, name);
            }

            // Recorded only after the chargen call returns, so if that call throws, the slot keeps
            // its earlier state.
            lines[line] = text;
        }

        private static string ItemName(int line) => $"NexusOverlay{line}";
    }
}
