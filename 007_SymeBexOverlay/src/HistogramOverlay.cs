/*
 * Draws a scrolling bar graph of a numeric value in a character-generator composition. Each
 * AddLine creates a vertical bar and a small white tip at the current value and puts both in a
 * shared view-area group. It then nudges that group sideways and drops the oldest bar once the
 * queues reach maxLines. UpdateDataValue, UpdateMinimum and UpdateMaximum change the inputs that
 * later bars use, and UpdateMaximum also moves the whole group vertically. Subclasses set
 * suffixes, colours, factors and limits in their constructors.
 */
using MLCHARGENLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace SymeBex.Overlay
{
    /// <summary>
    /// Can display the history and lastest value in a graph.
    /// </summary>
    public class HistogramOverlay : GraphicalOverlayBase
    {
        protected const string minSuffix = "-min";
        protected const string maxSuffix = "-max";
        protected const string posX = "cg-props::pos-x";
        protected const string posY = "cg-props::pos-y";
        protected const string width = "cg-props::width";
        protected const string height = "cg-props::height";

        /// <summary>
        /// Bar width in pixels; half of it, rounded down by integer division, is the sideways step
        /// per added bar.
        /// </summary>
        protected readonly int lineWidth;
        protected readonly int tipHeight;

        protected double currentValue = 0;
        protected double xOffset = 0;
        protected double yOffset = 0;

        /// <summary>
        /// Pixels per unit of value above minimum, used for bar heights and for vertical group
        /// shifts.
        /// </summary>
        protected double heightOffsetFactor = 1;
        protected double widthOffsetFactor = 1;

        protected Size dimension;
        /// <summary>
        /// Kept in step with lines: both are enqueued together in AddLine and dequeued together in
        /// RemoveLines.
        /// </summary>
        protected Queue<string> lineTips = new Queue<string>();
        protected string measurement = "m";
        protected string lineColor = "White";
        protected Queue<string> lines = new Queue<string>();
        protected string groupID = "group-000";
        protected string tipSuffix = "-tip";
        protected string valueSuffix;
        protected string alignment = "top-left";

        /// <summary>
        /// Once both queues hold this many entries, each AddLine removes one oldest bar and its
        /// tip.
        /// </summary>
        protected int maxLines = 100;
        protected int range = 100;
        protected int deltaRange = 50;
        protected int minimum = 0;
        protected int maximum = 0;
        protected int totalLines = 0;

        public HistogramOverlay(CoMLCharGen charGen, string id, int lineWidth = 2, int tipHeight = 2) : base(charGen, id)
        {
            this.tipHeight = tipHeight;
            this.lineWidth = lineWidth;
        }

        protected string LineGroupID { get { return ID + "-view-area-group"; } }

        internal void AddLine(string value)
        {
            // totalLines is incremented after use, so the tip id rebuilds the same number with
            // totalLines - 1. For example, ID "alt", count 7 and suffix "-altitude" give
            // "alt7-altitude" and "alt7-altitude-tip".
            var id = $"{ID}{totalLines++}{valueSuffix}";
            var tipId = $"{ID}{totalLines - 1}{valueSuffix}{tipSuffix}";
            // Height scales with the value above minimum. For example, value 12, minimum 10,
            // factor 15 and scale 100 give (2 * 15) * 1 = 30 pixels.
            var height = ((currentValue - minimum) * heightOffsetFactor) * PercentScale;
            var lineProps = $@"<graphics color='{lineColor}(255)' width='{lineWidth}' height='{height}'/>";
            var tipProps = $@"<graphics color='White' width='{lineWidth}' height='{tipHeight}'/>";
            // The tip sits at the bar's height plus the same yOffset the bar is placed at.
            var tipOffsetPos = ((currentValue - minimum) * heightOffsetFactor * PercentScale) + yOffset;

            lines.Enqueue(id);
            lineTips.Enqueue(tipId);

            // id is passed by reference, so later calls use whatever AddNewItem leaves in it. The
            // tip passes a copy, so later tip calls keep the composed tipId.
            CharGen.AddNewItem(lineProps, 0, 0, 1, 0, ref id);
            var newTipId = tipId;
            CharGen.AddNewItem(tipProps, 0, 0, 1, 0, ref newTipId);
            CharGen.SetItemProperties(id, "anchor::screen", alignment, string.Empty, 0);
            CharGen.SetItemProperties(tipId, "anchor::screen", alignment, string.Empty, 0);
            CharGen.SetItemAlpha(id, 255, 0);
            CharGen.SetItemAlpha(tipId, 255, 0);
            // New items get x equal to the negative of the group's current x. If the group's x is
            // not an integer string, they keep their default x.
            CharGen.GetItemProperties(LineGroupID, posX, out var pos);
            if (int.TryParse(pos, out int posInt))
            {
                var x = -posInt;
                CharGen.SetItemProperties(id, posX, x.ToString(), string.Empty, 0);
                CharGen.SetItemProperties(tipId, posX, x.ToString(), string.Empty, 0);
            }
            CharGen.SetItemProperties(tipId, posY, tipOffsetPos.ToString(), string.Empty, 0);
            CharGen.SetItemProperties(id, posY, yOffset.ToString(), string.Empty, 0);
            var group = LineGroupID;
            CharGen.GroupAddItem(id, 0, string.Empty, ref group);
            CharGen.GroupAddItem(tipId, 0, string.Empty, ref group);
            CharGen.ShowItem(id, 1, 0);
            CharGen.ShowItem(tipId, 1, 0);
            // The group moves by half a line width after each bar; with lineWidth 5 that is 2
            // pixels.
            ShiftLinesX(lineWidth / 2);
            // Runs after the new bar is queued, so at most one old bar is removed per call.
            RemoveLines();
        }

        internal void RemoveLines()
        {
            // Returns while either queue is below maxLines; because both queues are filled
            // together, they reach the limit together.
            if(lines.Count < maxLines || lineTips.Count < maxLines)
            {
                return;
            }
            var item = lines.Dequeue();
            var tip = lineTips.Dequeue();
            if (!string.IsNullOrEmpty(item))
            {
                CharGen.RemoveItem(item, 0);
            }
            if (!string.IsNullOrEmpty(tip))
            {
                CharGen.RemoveItem(tip, 0);
            }
        }

        /// <summary>
        /// The label is addressed as id plus valueSuffix and shows the raw string plus measurement,
        /// such as "12.5m".
        /// </summary>
        internal void UpdateDataValue(string id, string value)
        {
            // An unparseable value leaves currentValue and its label unchanged.
            if(double.TryParse(value, out var newValue))
            {
                this.currentValue = newValue;
                CharGen.SetItemProperties(id + valueSuffix, "text", $"{value}{measurement}", string.Empty, 0);
            }
        }

        /// <summary>
        /// Only bars are recoloured; tips stay white. Bars added later use the new colour through
        /// lineColor.
        /// </summary>
        internal void UpdateLineColor(string id, string value)
        {
            this.lineColor = value;
            foreach (var line in lines)
            {
                CharGen.SetItemProperties(line, "graphics::color", this.lineColor, string.Empty, 0);
            }
        }

        /// <summary>
        /// An unparseable value changes nothing, neither the group position nor the label.
        /// </summary>
        internal void UpdateMaximum(string id, string value)
        {
            if (int.TryParse(value, out var newMax))
            {
                // A rising maximum passes +deltaRange, which lowers the group's y by deltaRange
                // times heightOffsetFactor. An equal or lower maximum takes the negative branch
                // and raises y.
                ShiftLinesY(maximum < newMax ? deltaRange : -deltaRange);
                maximum = newMax;
                CharGen.SetItemProperties(id + maxSuffix, "text", $"{maximum}{measurement}", string.Empty, 0);
            }
        }

        /// <summary>
        /// Only bars added later use the new minimum; existing bar heights are not recomputed.
        /// </summary>
        internal void UpdateMinimum(string id, string value)
        {
            if (int.TryParse(value, out var newMin))
            {
                minimum = newMin;
                CharGen.SetItemProperties(id + minSuffix, "text", $"{minimum}{measurement}", string.Empty, 0);
            }
        }

        /// <summary>
        /// Reads the group's x, adds the shift and writes it back; a non-integer x leaves the group
        /// in place.
        /// </summary>
        protected void ShiftLinesX(int shift)
        {
            CharGen.GetItemProperties(LineGroupID, posX, out string pos);
            if (int.TryParse(pos, out var numericPos))
            {
                numericPos += shift;
                CharGen.SetItemProperties(LineGroupID, posX, numericPos.ToString(), string.Empty, 0);
            }
        }

        /// <summary>
        /// Runs the same shift on a thread-pool thread.
        /// </summary>
        protected async Task ShiftLinesXAsync(int shift)
        {
            await Task.Run(() => { ShiftLinesX(shift); });
        }

        /// <summary>
        /// The offset is truncated to int; for example, range 5 and factor 15 lower the group's y
        /// by 75. A non-integer y leaves the group unchanged.
        /// </summary>
        protected void ShiftLinesY(int range)
        {
            var componentOffset = (int)(range * heightOffsetFactor);
            CharGen.GetItemProperties(LineGroupID, posY, out string pos);
            if (int.TryParse(pos, out var numericPos))
            {
                numericPos -= componentOffset;
                CharGen.SetItemProperties(LineGroupID, posY, numericPos.ToString(), string.Empty, 0);
            }
        }

        protected async Task ShiftLinesYAsync(int range)
        {
            await Task.Run(()=>{ShiftLinesY(range); });
        }

        /// <summary>
        /// Only the local queues and the scale are reset. Items already created stay in the
        /// generator, and totalLines keeps counting.
        /// </summary>
        public override void Clear()
        {
            try
            {
                lines.Clear();
                lineTips.Clear();
                Scale = 100;
            }
            catch (Exception ) { }
        }


        /// <summary>
        /// A zero shift writes the group's current y back unchanged.
        /// </summary>
        public void UpdateLineScale()
        {
            ShiftLinesY(0);
        }

        /// <summary>
        /// An unparseable scale keeps the old one; the new scale affects only bars added
        /// afterwards.
        /// </summary>
        public void UpdateScale(string id, string newScale)
        {
            this.Scale = int.TryParse(newScale, out var result) ? result : this.Scale;
            UpdateLineScale();
        }

        /// <summary>
        /// base.Setup calls Clear first, so the queues are empty before the dimension is stored.
        /// </summary>
        public override void Setup(string id, string desc, System.Drawing.Size dimension)
        {
            base.Setup(id, desc, dimension);
            this.dimension = dimension;
        }
    }
}
