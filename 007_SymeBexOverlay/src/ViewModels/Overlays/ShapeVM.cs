/*
 * Holds the look of a drawn shape overlay, its shape type, fill and border colors, border
 * thickness and size, plus position and transparency components. ShapeKey is the user-facing name;
 * setting it looks the name up in ShapeTypes and stores the matching type code in ShapeType, which
 * ToString writes into a graphics element. Changing height or width recomputes MaxBorderThickness
 * as half the smaller side. The instance registers itself in Components after its position and
 * transparency components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Overlay.Attributes;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class ShapeVM : BaseOverlayVM
    {
        private int overlayBorderThickness;

        /// <summary>
        /// The Black fill and White border defaults match the values Reset restores.
        /// </summary>
        private string color = "Black";

        /// <summary>
        /// Starts at 50, half of the default 100 by 100 size; afterwards it is only recomputed from
        /// the size.
        /// </summary>
        private int maxOverlayBorderThickness = 50;

        private string overlayBorderColor = "White";

        private int overlayHeight = 100;

        private int overlayWidth = 100;

        /// <summary>
        /// The key and type code start as a matching pair, Rectangle and rect; only setting
        /// ShapeKey updates ShapeType, so these defaults must stay matched.
        /// </summary>
        private string shapeKey = "Rectangle";

        private string shapeType = "rect";

        /// <summary>
        /// Maps display names to the type codes ToString emits; ShapeKey must be one of these keys.
        /// </summary>
        public Dictionary<string, string> ShapeTypes { get; } = new Dictionary<string, string>
                                                                    {
                                                                        {
                                                                            "Rectangle",
                                                                            "rect"
                                                                        },
                                                                        {
                                                                            "Angle Banner",
                                                                            "block-1"
                                                                        },
                                                                        {
                                                                            "Round Banner",
                                                                            "block-2"
                                                                        },
                                                                        {
                                                                            "Left-Curve Banner",
                                                                            "block-3"
                                                                        },
                                                                        {
                                                                            "Right-Curve Banner",
                                                                            "block-4"
                                                                        },
                                                                        {
                                                                            "Point Banner ",
                                                                            "block-5"
                                                                        },
                                                                        {
                                                                            "Plaque Banner",
                                                                            "block-6"
                                                                        },
                                                                        {
                                                                            "Ellipse",
                                                                            "ellipse"
                                                                        },
                                                                        {
                                                                            "Triangle",
                                                                            "triangle"
                                                                        },
                                                                        {
                                                                            "Polygon",
                                                                            "polygon"
                                                                        },
                                                                        {
                                                                            "Star",
                                                                            "star"
                                                                        }
                                                                    };

        public ShapeVM(string id, ISettingsService settings, IDispatcher dispatcher)
            : base(id, settings, dispatcher)
        {
            this.Components.Add(this.Position = new PositionVM(this.SettingsID, settings, dispatcher));
            this.Components.Add(this.Transparency = new TransparencyVM(this.SettingsID, settings, dispatcher));
            this.Components.Add(this);
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.FillColor)]
        public string Color
        {
            get => this.color;
            // Fill color name; written by ToString but left out of GetPropertyObject.
            set => this.Set("Color", ref this.color, value);
        }

        public int MaxBorderThickness
        {
            get => this.maxOverlayBorderThickness;
            set
            {
                // The incoming value is ignored; the maximum is half the smaller side with integer
                // division, so 100 by 30 gives 15 and 101 by 101 gives 50.
                var maxValue =
                    Math.Min(
                        this.OverlayHeight,
                        this.OverlayWidth) / 2;

                this.Set(
                    "MaxBorderThickness",
                    ref this.maxOverlayBorderThickness,
                    maxValue);
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.BorderColor)]
        public string OverlayBorderColor
        {
            get => this.overlayBorderColor;
            set => this.Set(
                "OverlayBorderColor",
                ref this.overlayBorderColor,
                value);
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.BorderThickness)]
        public int OverlayBorderThickness
        {
            get => this.overlayBorderThickness;
            set => this.Set(
                "OverlayBorderThickness",
                ref this.overlayBorderThickness,
                value);
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.Height)]
        public int OverlayHeight
        {
            get => this.overlayHeight;

            set
            {
                // MaxBorderThickness is only recomputed when Set reports that the height changed;
                // the value passed to it has no effect.
                if (this.Set(
                    "OverlayHeight",
                    ref this.overlayHeight,
                    value))
                {
                    this.MaxBorderThickness = value;
                }
            }
        }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.Width)]
        public int OverlayWidth
        {
            get => this.overlayWidth;

            set
            {
                // Same as height: a changed width recomputes the maximum from both sides.
                if (this.Set(
                    "OverlayWidth",
                    ref this.overlayWidth,
                    value))
                {
                    this.MaxBorderThickness = value;
                }
            }
        }

        public PositionVM Position { get; }

        /// <summary>
        /// Position of ShapeKey among the dictionary keys, or -1 if the key is not there.
        /// </summary>
        public int ShapeIndex => this.ShapeTypes.Keys.ToList().IndexOf(this.ShapeKey);

        [Savable]
        public string ShapeKey
        {
            get => this.shapeKey;
            set
            {
                this.Set(
                    "ShapeKey",
                    ref this.shapeKey,
                    value);

                // Looks up the type code for the key just set; a key not in ShapeTypes makes the
                // indexer throw KeyNotFoundException. With "Ellipse", ShapeType becomes "ellipse".
                this.ShapeType = this.ShapeTypes[this.shapeKey];
            }
        }

        /// <summary>
        /// Not marked Savable; its value follows ShapeKey, which is.
        /// </summary>
        [OverlayPropertyType(Enums.OverlayPropertyTypes.Shape)]
        public string ShapeType
        {
            get => this.shapeType;
            set => this.Set(
                "ShapeType",
                ref this.shapeType,
                value);
        }

        public TransparencyVM Transparency { get; }

        public override object GetPropertyObject()
        {
            // Carries the shape key rather than the type code, and leaves out the fill color.
            return new
                       {
                           this.ShapeKey,
                           this.OverlayBorderColor,
                           this.OverlayBorderThickness,
                           this.OverlayHeight,
                           this.OverlayWidth
                       };
        }

        public override void Reset()
        {
            // ShapeKey goes first so ShapeType is restored with it; width then height each
            // recompute the border maximum when they actually change.
            this.ShapeKey = "Rectangle";
            this.OverlayBorderThickness = 0;
            this.OverlayBorderColor = "White";
            this.Color = "Black";
            this.OverlayWidth = 100;
            this.OverlayHeight = 100;
            // Components reset after the shape's own values, and the base reset runs last.
            this.Position.Reset();
            this.Transparency.Reset();
            base.Reset();
        }

        public override string ToString()
        {
            // Width, height and outline come from the backing fields, colors from the properties,
            // and corner rounding is always written as 0.0; the defaults give <graphics
            // type='rect' width ='100' height='100' outline='0' outline-color='White'
            // color='Black' followed by the corner attributes.
            return "<graphics type='" + this.ShapeType + "' width ='" + this.overlayWidth + "' height='"
                   + this.overlayHeight + "' outline='" + this.overlayBorderThickness + "' outline-color='"
                   + this.OverlayBorderColor + "' color='" + this.Color
                   + "' round-corner='0.0' border-round-corner='0.0'/>";
        }
    }
}
