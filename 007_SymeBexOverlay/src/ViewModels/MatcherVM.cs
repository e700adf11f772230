using SoldeNia.Core.Desktop;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SymeBex.Overlay.ViewModels
{
    /// <summary>
    /// Utility for Matching incoming data to expected results.
    /// </summary>
    public class MatcherVM : BaseOverlayVM
    {
        /// <summary>
        /// Utility for Matching incoming data to expected results.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="settings"></param>
        /// <param name="dispatcher"></param>
        public MatcherVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {
            // Close removes this subscription.
            matcher.MatchUpdated += Matcher_MatchUpdated;
        }

        /// <summary>
        /// Event to run when the overlay has a new match.
        /// </summary>
        public event EventHandler<string>? MatchUpdated;

        /// <summary>
        /// Text to match in incoming data.
        /// </summary>
        [Savable]
        public string ExpressionToMatch
        {
            get => expressionToMatch;
            set
            {
                var changed = Set(nameof(ExpressionToMatch), ref expressionToMatch, value);
                if (changed)
                    matcher.ExpressionToMatch = value;
            }
        }

        /// <summary>
        /// Format to use for showing incoming data.
        /// </summary>
        [Savable]
        public string Format
        {
            get => format;
            set
            {
                var changed = Set(nameof(Format), ref format, value);
                if (changed)
                    matcher.Format = value;
            }
        }

        /// <summary>
        /// Header to use for incoming data - triggers a new match start.
        /// </summary>
        [Savable]
        public string HeaderToMatch
        {
            get => headerToMatch;
            set
            {
                var changed = Set(nameof(HeaderToMatch), ref headerToMatch, value);
                if(changed)
                    matcher.HeaderToMatch = value;
            }
        }

        /// <summary>
        /// Latest match of the data.
        /// </summary>
        public string LatestMatch
        {
            get => latestMatch;
            private set
            {
                // The event fires only when the match differs from the previous one. A repeated
                // identical match therefore does not reset a CommunicationOverlayVM timeout.
                var changed = Set(nameof(LatestMatch), ref latestMatch, value);
                if (changed)
                {
                    MatchUpdated?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Matching style to use.
        /// </summary>
        [Savable]
        public MatchTypes MatchType
        {
            get => matchType;
            set
            {
                // Unlike the other setters, this forwards to the matcher even when the value is
                // unchanged.
                Set(nameof(MatchType), ref matchType, value);
                matcher.MatchType = value;
            }
        }

        /// <inheritdoc />
        public override void Close()
        {
            matcher.MatchUpdated -= Matcher_MatchUpdated;
            base.Close();
        }

        /// <summary>
        /// Get the JSON serializable representation of this object.
        /// </summary>
        /// <returns></returns>
        public override object GetPropertyObject()
        {
            // ExpressionToMatch and MatchType are not exported.
            return new
            {
                Format,
                HeaderToMatch,
            };
        }

        /// <summary>
        /// Loads the settings for this viewmodel.
        /// </summary>
        public override async Task LoadSettingsAsync()
        {
            // This key has no SettingsID prefix and is read before the base load, which may
            // overwrite it.
            if (settings.TryLoad<string>(nameof(MatchType), out var type) && Enum.TryParse(type, out MatchTypes matchType))
                MatchType = matchType;


            await base.LoadSettingsAsync();

            // try to load the header and cells settings from the previous version- only do this once.
            string key = $"HeaderToMatch{SettingsID.ID.TrimEnd('\\')}";
            if (settings.TryLoad<string>(key, out var header))
            {
                HeaderToMatch = header;
                settings.Remove(key);
            }

            key = $"CellsToMatch{SettingsID.ID.TrimEnd('\\')}";
            if (settings.TryLoad<string>(key, out var cells))
            {
                // Each cell is appended, empty ones included. Example: "A,,B" adds "{A} {} {B} ".
                foreach (string cell in cells.Split(','))
                {
                    Format += "{" + cell + "} ";
                }
                settings.Remove(key);
            }

            key = $"{SettingsID}\\CellsToMatch";
            if (settings.TryLoad<string>(key, out var cs))
            {
                foreach (string c in cs.Split(','))
                    Format += !string.IsNullOrEmpty(c) ? "{" + c + "} ": string.Empty;

                settings.Remove(key);
            }
        }

        /// <summary>
        /// The result arrives through MatchUpdated, not as a return value.
        /// </summary>
        public async Task ParseAsync(string data) => await matcher.ParseAsync(data);

        private string expressionToMatch;
        private string format;
        private string headerToMatch;
        private string latestMatch;
        private MatchTypes matchType;
        private readonly Matcher matcher = new Matcher();

        private void Matcher_MatchUpdated(object sender, string e)
        {
            LatestMatch = e;
        }
    }
}
