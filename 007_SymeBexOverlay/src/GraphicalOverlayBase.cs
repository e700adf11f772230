/*
 * Base class for overlays drawn through a CoMLCharGen instance. It holds the shared generator, an
 * item id and an integer percent scale. Setup calls the subclass's Clear first, then loads a
 * composition description, shows it, and sizes the item by the scale.
 */
using MLCHARGENLib;
using System;
using System.Drawing;

namespace SymeBex.Overlay
{
    public abstract class GraphicalOverlayBase
    {
       private CoMLCharGen charGen;
        private string id;
        public GraphicalOverlayBase(CoMLCharGen charGen, string id, int scale = 100)
        {
            this.charGen = charGen;
            this.id = id;
            Scale = scale;
        }

        public string ID { get { return id; } }
        /// <summary>
        /// Turns the integer percent into a factor: Scale 150 gives 1.5, so a 200-pixel dimension
        /// becomes 300 in Setup.
        /// </summary>
        public double PercentScale { get { return Convert.ToDouble(Scale) / 100; } }
        public int Scale { get; set; }
        protected CoMLCharGen CharGen { get { return charGen; } }

        public virtual void Setup(string id, string desc, System.Drawing.Size dimension)
        {
            Clear();
            this.id = id;
            CharGen.CompositionsLoadAll(desc, 1);
            CharGen.CompositionsDisplay(id+"-composition", string.Empty, 0, 0.0, 0.0);
            CharGen.SetItemProperties(id, "cg-props::pixel-ar", "0", string.Empty, 0);
            // Passing Size.Empty (0 by 0) skips resizing, so the composition keeps its own width
            // and height.
            if (dimension != Size.Empty)
            {
                CharGen.SetItemProperties(id, "cg-props::width", Convert.ToInt32(dimension.Width * PercentScale).ToString(), string.Empty, 0);
                CharGen.SetItemProperties(id, "cg-props::height", Convert.ToInt32(dimension.Height * PercentScale).ToString(), string.Empty, 0);
            }
        }

        public abstract void Clear();

    }
}
