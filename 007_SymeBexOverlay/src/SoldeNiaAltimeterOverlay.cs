/*
 * Configures the histogram for altitude: 5-pixel bars, "-altitude" labels in metres, 15 pixels per
 * unit, bars placed at y 5 and at most 48 bars.
 */
using MLCHARGENLib;

namespace SymeBex.Overlay
{
    public class SoldeNiaAltimeterOverlay : HistogramOverlay
    {
        public SoldeNiaAltimeterOverlay(CoMLCharGen charGen, string id) : base(charGen, id, 5, 2)
        {
            valueSuffix = "-altitude";
            measurement = "m";
            lineColor = "White(200)";
            groupID = "layer-001";
            alignment = "top-left";
            heightOffsetFactor = 15;
            widthOffsetFactor = 1;
            deltaRange = 5;
            range = 10;
            yOffset = 5;
            maxLines = 48;
        }

    }
}
