/*
 * Configures the histogram for depth: 4-pixel white bars, "-depth" labels in metres and up to 110
 * bars, keeping the base's height factor of 1.
 */
using MLCHARGENLib;

namespace SymeBex.Overlay
{
    public class SoldeNiaDepthOverlay: HistogramOverlay
    {
        public SoldeNiaDepthOverlay(CoMLCharGen charGen, string id) : base(charGen, id, 4, 2)
        {
            valueSuffix = "-depth";
            measurement = "m";
            lineColor = "White";
            groupID = "group-004";
            alignment = "top-left";
            maxLines = 110;
        }

    }
}
