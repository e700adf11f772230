using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace SymeBex.Overlay.ViewModels
{
    /// <summary>
    /// Overlay for changing the visual look of your overlay text.
    /// </summary>
    public class FontVM : BaseOverlayVM
    {
        /// <summary>
        /// AvailableFonts builds new FontFamily objects from these names on every read.
        /// </summary>
        private readonly string[] fontNames =
        [
            "Arial",
            "Aspirin AdvanceBold",
            "Calibri",
            "Cambria",
            "Segoe UI",
            "SimSun - Simplified Chinese",
            "Tahoma",
            "Times New Roman",
            "Verdana",
        ];
        private string bgColor = "White(0)";
        private string color = "White";
        private string overlayFontSize = "24";
        private string selectedFont = "Segoe UI";
        private string strokeColor = "Black";
        private int strokeThickness;
        private readonly string defaultColor;
        private readonly string defaultBGColor;
        private readonly string defaultSelectedFont;
        private readonly string defaultOverlayFontSize;

        /// <summary>
        /// Constructor for Overlay for changing the visual look of your overlay text.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="settings"></param>
        /// <param name="dispatcher"></param>
        public FontVM(string id, ISettingsService settings, IDispatcher dispatcher, string bgColor = "White(0)") : base(id, settings, dispatcher)
        {
            // The defaults are captured before any settings load, so Reset returns to these values
            // rather than saved ones. StrokeColor and StrokeThickness are not captured.
            this.bgColor = bgColor;
            defaultColor = color;
            defaultBGColor = bgColor;
            defaultSelectedFont = selectedFont;
            defaultOverlayFontSize = overlayFontSize;
        }

        /// <summary>
        /// List of all fonts available for rendering.
        /// </summary>
        public IEnumerable<FontFamily> AvailableFonts => fontNames.Select(f => new FontFamily(f));

        /// <summary>
        /// Background color of the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.BGColor)]
        public string BGColor
        {
            get => bgColor;
            set => Set(nameof(BGColor), ref bgColor, value);
        }

        /// <summary>
        /// Color of the text on the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.TextColor)]
        public string Color
        {
            get => color;
            set => Set(nameof(Color), ref color, value);
        }

        /// <summary>
        /// Size of the font for the text on the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.FontSize)]
        public string OverlayFontSize
        {
            get => overlayFontSize;
            set => Set(nameof(OverlayFontSize), ref overlayFontSize, value);
        }

        /// <summary>
        /// Font to use for visual rendering the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.Font)]
        public string SelectedFont
        {
            get => selectedFont;
            set
            {
                // Only the empty string is ignored. Null is still assigned.
                if (value == string.Empty)
                    return;
                Set(nameof(SelectedFont), ref selectedFont, value);
            }
        }

        /// <summary>
        /// Stroke color for visual rendering the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.StrokeColor)]
        public string StrokeColor
        {
            get => strokeColor;
            set => Set(nameof(StrokeColor), ref strokeColor, value);
        }

        /// <summary>
        /// Stroke thickness for visual rendering the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.StrokeThickness)]
        public int StrokeThickness
        {
            get => strokeThickness;
            set => Set(nameof(StrokeThickness), ref strokeThickness, value);
        }

        /// <summary>
        /// Return an object representation of this overlay.
        /// </summary>
        /// <returns></returns>
        public override object GetPropertyObject() => new
        {
            SelectedFont,
            OverlayFontSize,
            Color,
            BGColor,
        };

        /// <inheritdoc />
        public override void Reset()
        {
            // Each assignment goes through Set, so reset values are also saved.
            Color = defaultColor;
            BGColor = defaultBGColor;
            SelectedFont = defaultSelectedFont;
            OverlayFontSize = defaultOverlayFontSize;
        }
    }
}
