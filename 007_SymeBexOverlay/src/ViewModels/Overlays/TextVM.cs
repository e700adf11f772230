/*
 * Base text overlay holding one string plus its own position, font and transparency components,
 * all keyed by this overlay's SettingsID. Loading and resetting run through position, transparency
 * and font before the base class, and ToString renders the text as a text element using the font's
 * name, size and color. Subclasses such as RecordingTimerVM reuse the protected textOverlay field.
 */
using System.Threading.Tasks;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Overlay.Attributes;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class TextVM : BaseOverlayVM
    {
        /// <summary>
        /// Protected so subclasses can set their own initial text; RecordingTimerVM overwrites it
        /// in its constructor.
        /// </summary>
        protected string textOverlay = "TextOverlay";

        private readonly string defaultText;

        public TextVM(string id,
                      ISettingsService settings,
                      IDispatcher dispatcher)
            : base(id,
                   settings,
                   dispatcher)
        {
            // Captures the field's value when this constructor runs, which is before any derived
            // constructor body, so text set by a subclass constructor is not what is captured
            // here.
            this.defaultText = this.textOverlay;
            this.Components.Add(this.Position = new PositionVM(this.SettingsID,
                                                               settings,
                                                               dispatcher));

            this.Components.Add(this.Font = new FontVM(this.SettingsID,
                                                       settings,
                                                       dispatcher,
                                                       "White(0)"));

            this.Components.Add(this.Transparency = new TransparencyVM(this.SettingsID,
                                                                       settings,
                                                                       dispatcher));
        }

        public FontVM Font { get; }

        public PositionVM Position { get; }

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.Text)]
        public string TextOverlay
        {
            get => this.textOverlay;
            set => this.Set("TextOverlay",
                            ref this.textOverlay,
                            value);
        }

        public TransparencyVM Transparency { get; }

        public override object GetPropertyObject()
        {
            // Only the text is exposed; component values are not included.
            return new
            {
                this.TextOverlay,
            };
        }

        public override async Task LoadSettingsAsync()
        {
            // Each component is awaited in turn, and the base settings load last.
            if (this.Position != null)
            {
                await this.Position.LoadSettingsAsync();
            }

            if (this.Transparency != null)
            {
                await this.Transparency.LoadSettingsAsync();
            }

            if (this.Font != null)
            {
                await this.Font.LoadSettingsAsync();
            }

            await base.LoadSettingsAsync();
        }

        public override void Reset()
        {
            this.Position.Reset();
            this.Transparency.Reset();
            this.Font.Reset();
            base.Reset();
        }

        public override string ToString()
        {
            // The text goes through ToLiteral before being placed between the tags; font values
            // are inserted as they are.
            return "<text type='text' font='" + this.Font.SelectedFont + "' font-size='" + this.Font.OverlayFontSize + "' color='" + this.Font.Color + "'>" + this.TextOverlay.ToLiteral() + "</text>";
        }
    }
}
