/*
 * Overlay that shows one text string, styled by a single font component, and exposes project tag
 * suggestions for that text. Its font settings are kept under a key built from "header_text" plus
 * the settings ID, and ToString renders the text as a text element using that font's name, size
 * and color. ShowCmd raises ShowRequested for listeners without changing any state here. Position
 * and Transparency are never assigned, so they stay null and LoadSettingsAsync skips them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.TagBox;
using SymeBex.Overlay.Attributes;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class ProjectHeaderOverlayVM : BaseOverlayVM, IProjectTagOverlay
    {
        /// <summary>
        /// Created on the first read of ShowCmd and reused after that.
        /// </summary>
        private RelayCommand showCmd = null;

        protected string textOverlay = "Project Header Overlay";

        public event EventHandler ShowRequested = null;

        public ProjectHeaderOverlayVM(
            string id,
            ISettingsService settings,
            IDispatcher dispatcher)
            : base(id, settings, dispatcher)
        {
            // Unlike the other text overlays, the font key is prefixed with "header_text", so its
            // settings are kept apart from anything keyed by SettingsID alone.
            this.Components.Add(this.Font = new FontVM("header_text" + this.SettingsID, settings, dispatcher, "White(0)"));
        }

        public FontVM Font { get; }

        public PositionVM Position { get; }

        /// <summary>
        /// Lazily creates the command once; executing it calls ToggleShow.
        /// </summary>
        public RelayCommand ShowCmd => this.showCmd ?? (this.showCmd = new RelayCommand(this.ToggleShow));

        /// <summary>
        /// A new array of six suggestions, all using the project brush, is built on every read.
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
            // Only the text is exposed; font values are not included.
            return new
                       {
                           this.TextOverlay,
                       };
        }

        public override async Task LoadSettingsAsync()
        {
            // The null checks let loading skip the absent position and transparency components;
            // the font loads before the base settings.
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
            // Only the font is reset before the base reset, since it is the only component this
            // class creates.
            this.Font.Reset();
            base.Reset();
        }

        public void ToggleShow()
        {
            // Raised with empty arguments; nothing happens when no handler is attached.
            this.ShowRequested?.Invoke(
                this,
                EventArgs.Empty);
        }

        public override string ToString()
        {
            // The text is passed through ToLiteral before being placed between the tags, while
            // font name, size and color are inserted as they are.
            return
                "<text type='text' font='" 
                + this.Font.SelectedFont 
                + "' font-size='" 
                + this.Font.OverlayFontSize 
                + "' color='" 
                + this.Font.Color 
                + "'>" 
                + this.TextOverlay.ToLiteral() 
                + "</text>";
        }

        #region Explicit Interface Methods

        /// <summary>
        /// Explicit implementation returning the base ID.
        /// </summary>
        string IProjectTagOverlay.ID => this.ID;

        #endregion
    }
}
