/*
 * Overlay that shows one text string with its own position, font and transparency components, and
 * offers project tag suggestions for that text. All three components share this overlay's
 * SettingsID and are registered in Components in construction order. Loading and resetting visit
 * position, transparency and font before the base class, and ToString renders the text as a text
 * element styled by the font's name, size and color.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.TagBox;
using SymeBex.Overlay.Attributes;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class ProjectOverlayVM : BaseOverlayVM, IProjectTagOverlay
    {
        /// <summary>
        /// Default text until a saved value is loaded or the property is set.
        /// </summary>
        protected string textOverlay = "Project Overlay";

        public ProjectOverlayVM(
            string id,
            ISettingsService settings,
            IDispatcher dispatcher)
            : base(
                   id,
                   settings,
                   dispatcher)
        {
            // Position, font and transparency are created in that order, each keyed by SettingsID;
            // the font is given "White(0)" as its last argument.
            this.Components.Add(
                this.Position = new PositionVM(
                    this.SettingsID,
                    settings,
                    dispatcher));

            this.Components.Add(
                this.Font = new FontVM(
                    this.SettingsID,
                    settings,
                    dispatcher,
                    "White(0)"));

            this.Components.Add(
                this.Transparency = new TransparencyVM(
                    this.SettingsID,
                    settings,
                    dispatcher));
        }

        public FontVM Font { get; }

        public PositionVM Position { get; }

        /// <summary>
        /// Built anew on each read: six tag names, all drawn with the project brush.
        /// </summary>
        public IEnumerable<TagSuggestion> TagSuggestions => new[]
                                                            {
                                                                new TagSuggestion(
                                                                    "ProjectPlanItem",
                                                                    TagPalette.ProjectBrush),
                                                                new TagSuggestion(
                                                                    "Name",
                                                                    TagPalette.ProjectBrush),
                                                                new TagSuggestion(
                                                                    "Client",
                                                                    TagPalette.ProjectBrush),
                                                                new TagSuggestion(
                                                                    "Location",
                                                                    TagPalette.ProjectBrush),
                                                                new TagSuggestion(
                                                                    "Notes",
                                                                    TagPalette.ProjectBrush),
                                                                new TagSuggestion(
                                                                    "Vessel",
                                                                    TagPalette.ProjectBrush)
                                                            };

        [Savable]
        [OverlayPropertyType(Enums.OverlayPropertyTypes.Text)]
        public string TextOverlay
        {
            get => this.textOverlay;
            set => this.Set(
                "TextOverlay",
                ref this.textOverlay,
                value);
        }

        public TransparencyVM Transparency { get; }

        public override object GetPropertyObject()
        {
            // Only TextOverlay is exposed; component values are not included.
            return new
                       {
                           this.TextOverlay,
                       };
        }

        public override async Task LoadSettingsAsync()
        {
            // Components load one after another, each awaited, with the base settings last.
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
            // Resets run in the same order as loading, with the base reset last.
            this.Position.Reset();
            this.Transparency.Reset();
            this.Font.Reset();
            base.Reset();
        }

        public override string ToString()
        {
            // Font name, size and color are inserted as they are, while the text goes through
            // ToLiteral first; with font Arial, size 20 and color White(255) the result starts
            // <text type='text' font='Arial' font-size='20' color='White(255)'> and ends with
            // </text>.
            return "<text type='text' font='" + this.Font.SelectedFont + "' font-size='" + this.Font.OverlayFontSize + "' color='" + this.Font.Color + "'>" + this.TextOverlay.ToLiteral() + "</text>";
        }

        #region Explicit Interface Methods

        /// <summary>
        /// Explicit ID for IProjectTagOverlay, forwarding the base ID.
        /// </summary>
        string IProjectTagOverlay.ID => this.ID;

        #endregion
    }
}
