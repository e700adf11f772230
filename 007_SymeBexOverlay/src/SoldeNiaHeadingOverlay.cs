/*
 * Drives a compass overlay made of four marker items, suffixed "-n", "-w", "-e" and "-s", around a
 * ring. Setup loads the composition, then reads each marker's position into points (unscaled) and
 * adjustedPoints (multiplied by the percent scale), and sets the ring outlines. UpdateDegrees
 * rotates every marker about the origin by the difference between the new heading and the one
 * shown in the "-value" text item, then moves each item to its rotated scaled position.
 * UpdateScale resizes the ring, reapplies the outlines and rebuilds adjustedPoints from points.
 */
using MLCHARGENLib;
using System;
using System.Collections.Generic;
using System.Windows;

namespace SymeBex.Overlay
{
    public class SoldeNiaHeadingOverlay:GraphicalOverlayBase
    {
        /// <summary>
        /// Ring diameter in pixels at scale 100; at scale 50 it becomes 96.
        /// </summary>
        private const int headingDefaultDiameter = 192;
        private int headingOuterSize = 39;
        private int headingMiddleSize = 6;
        private int headingInnerSize = 47;
        /// <summary>
        /// Order follows Setup (n, w, e, s), matching the indices in UpdateDegrees. AddPoint skips
        /// a marker whose position fails to parse, so with fewer than four entries a later index
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private List<Point> points = new List<Point>();
        private List<Point> adjustedPoints = new List<Point>();

        public SoldeNiaHeadingOverlay(CoMLCharGen charGen, string id):base(charGen, id, 100)
        { }

        public int HeadingOuterThickness { get { return headingOuterSize; } set { headingOuterSize = value; } }
        public int HeadingMiddleThickness { get { return headingMiddleSize; } set { headingMiddleSize = value; } }
        public int HeadingInnerThickness { get { return headingInnerSize; } set { headingInnerSize = value; } }



        /// <summary>
        /// When both lists are already empty this returns early, so Scale is not reset to 100 in
        /// that case.
        /// </summary>
        public override void Clear()
        {
            if (points.Count == 0 && adjustedPoints.Count == 0)
            {
                return;
            }
            points.Clear();
            adjustedPoints.Clear();

            Scale = 100;
        }

        /// <summary>
        /// base.Setup calls Clear first, so points from an earlier setup are dropped before the
        /// markers are read again.
        /// </summary>
        public override void Setup(string id, string desc, System.Drawing.Size dimension)
        {
            base.Setup(id, desc, dimension);
            
            AddPoint(id + "-n");
            AddPoint(id + "-w");
            AddPoint(id + "-e");
            AddPoint(id + "-s");
            UpdateFill(id);
        }

        

        private void AddPoint(string id)
        {
            CharGen.GetItemProperties(id, "cg-props::pos-x", out var x);
            CharGen.GetItemProperties(id , "cg-props::pos-y", out var y);
            if(!double.TryParse(x, out var doubleX) || !double.TryParse(y, out var doubleY))
            {
                return;
            }
            points.Add(new Point(doubleX, doubleY));
            adjustedPoints.Add(new Point(doubleX * this.PercentScale, doubleY * this.PercentScale));
        }

        public void UpdateScale(string id, string scale)
        {
            Scale = int.TryParse(scale, out var result) ? result : Scale;

            // The size is written as a double string; for example, scale 150 gives 288.
            CharGen.SetItemProperties(id, "cg-props::height", (headingDefaultDiameter * PercentScale).ToString(), string.Empty, 0);
            CharGen.SetItemProperties(id, "cg-props::width", (headingDefaultDiameter * PercentScale).ToString(), string.Empty, 0);

            UpdateFill(id);
            
            // points holds the unscaled rotated positions, so a rescale keeps the current
            // rotation.
            for (int i = 0; i < points.Count; i++)
            {
                adjustedPoints[i] = new Point(points[i].X * PercentScale, points[i].Y * PercentScale);
            }
        }

        public void UpdateFill(string id)
        {
            // Thicknesses round up; for example, 39 at scale 50 is 19.5, which becomes 20.
            var outer = Math.Ceiling(headingOuterSize * PercentScale);
            var inner = Math.Ceiling(headingInnerSize * PercentScale);
            CharGen.SetItemProperties($"{id}-outer", "graphics::outline", outer.ToString(), string.Empty, 0);
            CharGen.SetItemProperties($"{id}-inner", "graphics::outline", inner.ToString(), string.Empty, 0);
        }

        public void UpdateDegrees(string id, string degrees)
        {
            // The last character is dropped before parsing, so the heading needs one trailing
            // symbol after the number; an empty string throws from Substring.
            if(!double.TryParse(degrees.Substring(0, degrees.Length - 1), out var parsedDegree))
            {
                return;
            }

            var props = default(CG_TEXT_PROPS);
            CharGen.TextGetProps($"{id}-value", ref props);
            var oldDegree = props.bsTextString;
            // Rotates only by the change: new 90 with 30 shown gives 60. If the shown text doesn't
            // parse, the full new value is used.
            if(double.TryParse(oldDegree.Substring(0, oldDegree.Length - 1), out var parsedOldDegree))
            {
                parsedDegree -= parsedOldDegree;
            }


            // Each marker turns about (0, 0), using its own index into the point lists.
            RotateElementAround($"{id}-n", 0, parsedDegree, 0, 0);
            RotateElementAround($"{id}-w", 1, parsedDegree, 0, 0);
            RotateElementAround($"{id}-e", 2, parsedDegree, 0, 0);
            RotateElementAround($"{id}-s", 3, parsedDegree, 0, 0);
        }

        private void RotateElementAround(string id, int arrayIndex, double degrees, double pointX, double pointY)
        {
            double angle = degrees * (Math.PI / 180); // Convert to radians
            double cosTheta = Math.Cos(angle);
            double sinTheta = Math.Sin(angle);
            double x = this.adjustedPoints[arrayIndex].X;
            double y = this.adjustedPoints[arrayIndex].Y;
            // Standard 2D rotation about (pointX, pointY); for example, (10, 0) turned 90 degrees
            // becomes about (0, 10).
            var newX = cosTheta * (x - pointX) - sinTheta * (y - pointY) + pointX;
            var newY = sinTheta  * (x - pointX) + cosTheta * (y - pointY) + pointY;
            // The unscaled point is rotated by the same angle so UpdateScale can rebuild the
            // scaled point without losing the rotation.
            points[arrayIndex] = new Point(cosTheta * (points[arrayIndex].X - pointX) - sinTheta * (points[arrayIndex].Y - pointY) + pointX,
               sinTheta * (points[arrayIndex].X - pointX) + cosTheta * (points[arrayIndex].Y - pointY) + pointY);
            this.adjustedPoints[arrayIndex] = new Point(newX, newY);

            // Only the generator position is rounded to whole pixels; adjustedPoints keeps full
            // precision, so rounding doesn't build up over repeated rotations.
            var x1 = (int)Math.Round(newX, 0);
            var y1 = (int)Math.Round(newY, 0);
            CharGen.SetItemPos(id, x1, y1, 0, 0);
        }
    }
}
