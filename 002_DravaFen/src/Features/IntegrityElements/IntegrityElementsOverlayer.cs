/*
 * Keeps 36 overlay text lines, indexed 0 to 35, and pushes all of them to the character-generator
 * object after every change. Each line maps to a text item named IEOverlays plus its index. An
 * update edits the text of that item. If reading the item throws, a new item is added instead, so
 * the first update creates the items and later updates reuse them.
 */
using System.Drawing;

using MLCHARGENLib;

using SoldeNia.Standard;
using SoldeNia.WPF.Shared.Extensions;

using DravaFen.API.Interfaces;

using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.IntegrityElements;

public class IntegrityElementsOverlayer : IIntegrityElementsOverlayer
{
    private const int MaxLine = 35;
    private const int LineHeight = 30;

    private readonly PreviewVM preview;
    private readonly CoMLCharGenClass overlay;

    public IntegrityElementsOverlayer(PreviewVM preview, CoMLCharGenClass overlay)
    {
        this.preview = preview;
        this.overlay = overlay;
    }

    /// <summary>
    /// Sized MaxLine + 1 because MaxLine is an inclusive index, and both loops below read every
    /// slot up to it.
    /// </summary>
    public string[] OverlaysText { get; set; } = new string[MaxLine + 1];

    public void ClearOverlays()
    {
        for (int line = 0; line <= MaxLine; line++)
        {
            OverlaysText[line] = string.Empty;
        }

        UpdateOverlays();
    }

    public void OverlayText(int line, string text)
    {
        if (line < 0 || line > MaxLine)
        {
            throw new ArgumentOutOfRangeException();
        }

        OverlaysText[line] = text;

        UpdateOverlays();
    }

    /// <summary>
    /// Rewrites all 36 items on each call, even when only one line changed.
    /// </summary>
    private void UpdateOverlays()
    {
        for (int idx = 0; idx <= MaxLine; idx++)
        {
            string name = $"IEOverlays{idx}";

            try
            {
                overlay.TextGetProps(name, out CG_TEXT_PROPS text);
                text.bsTextString = OverlaysText[idx];

                overlay.TextSetProps(name, ref text, 1, 0);
            }
            catch
            {
                int colorArgb = ColorTranslator.FromHtml("#FFFFFF").ToArgb();
                CG_TEXT_PROPS content = new()
                {
                    bsTextString = OverlaysText[idx],
                    nTextColor = colorArgb,
                    nFontHeight = 14,
                    nOutlineColor = 0,
                    dblOutlineWidth = 2
                };

                overlay.AddNewTextItem(content, 0, idx * LineHeight, 0, 1, name);
            }
        }
    }
}
