/*
 * Wraps one communicator and routes everything it outputs through a matcher's Parse method.
 * MatcherType selects between an NMEA matcher built from the stored definitions and the default
 * Matcher type, and SetMatcherCmd swaps the matcher to match that choice. Property changes on the
 * matcher given to the constructor update MatcherType, push definitions into the matcher and relay
 * the MatcherChanged and NmeaDefinitionChanged events.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// Wraps a communicator and passes everything it outputs through a matcher, which can be
    /// a custom matcher or an NMEA matcher.
    /// </summary>
    public class FilteredCommunicator : ObservableObject
    {
        #region Fields

        private IEnumerable<NmeaDefinition>? defs;
        private IMatcher? matcher;
        private string matcherType = "Custom";
        private RelayCommand? setMatcherCmd;

        #endregion Fields

        #region Constructors

        public FilteredCommunicator(ICommunicator communicator, IMatcher matcher, IEnumerable<NmeaDefinition>? defs, int id)
        {
            Communicator = communicator;
            this.defs = defs;
            Id = id;
            // The handler is hooked up only on the matcher passed in here. Matchers created later
            // by SetMatcherCmd are not subscribed.
            matcher.PropertyChanged += Matcher_PropertyChanged;

            Matcher = matcher;

            // The lambda reads the Matcher property on every call, so whichever matcher is current
            // at that moment does the parsing.
            Communicator.Output = s => Matcher.Parse(s);
        }

        #endregion Constructors

        #region Events

        public event EventHandler? MatcherChanged;

        public event EventHandler<NmeaDefinition>? NmeaDefinitionChanged;

        #endregion Events

        #region Properties

        public ICommunicator Communicator { get; private set; }

        /// <summary>
        /// We really don't want empty Guids, so we will use ints
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        public IMatcher? Matcher
        {
            get => matcher;
            private set => Set(ref matcher, value);
        }

        public string MatcherType
        {
            get => matcherType;
            set => Set(ref matcherType, value);
        }

        [JsonIgnore]
        public RelayCommand SetMatcherCmd => setMatcherCmd ??= new RelayCommand(() =>
        {
            // Contains means any type string that includes "NMEA" picks the NMEA matcher, and
            // everything else picks the default one. The matcher is only replaced when it is the
            // wrong kind, so an existing matcher keeps its state.
            if (MatcherType.Contains("NMEA"))
            {
                if (Matcher is not NmeaMatcher)
                {
                    Matcher = new NmeaMatcher(defs);
                }
            }
            else
            {
                // The type has to be fully qualified because the Matcher property hides the type
                // name inside this class.
                if (Matcher is not SoldeNia.WPF.Infrastructure.Communication.Matcher)
                {
                    Matcher = new SoldeNia.WPF.Infrastructure.Communication.Matcher();
                }
            }

            Communicator.Output = s => Matcher.Parse(s);
        });

        #endregion Properties

        #region Events

        public void SetDefs(IEnumerable<NmeaDefinition>? defs)
        {
            this.defs = defs;
            // The field is always updated, even to null. Definitions only reach the matcher when
            // the type is NMEA, the current matcher is an NmeaMatcher, and the definitions are not
            // null.
            if (MatcherType.Contains("NMEA") && Matcher is NmeaMatcher && defs != null)
            {
                (Matcher as NmeaMatcher)?.SetDefs(defs);
            }
        }

        #endregion Events

        #region Methods

        public override string ToString() => Communicator.ToString();

        #endregion Methods

        #region Other

        private void Matcher_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // An NmeaMatcher forces MatcherType to "NMEA", so the type string follows the actual
            // matcher.
            if (Matcher is NmeaMatcher)
            {
                MatcherType = "NMEA";
            }

            if (MatcherType.Contains("NMEA"))
            {
                if (defs != null)
                {
                    SetDefs(defs);
                }

                if (Matcher is NmeaMatcher nmeaMatcher)
                {
                    // Removing the handler before adding it keeps repeated property changes from
                    // stacking duplicate subscriptions.
                    nmeaMatcher.DefinitionUpdated -= NmeaMatcher_DefinitionUpdated;
                    nmeaMatcher.DefinitionUpdated += NmeaMatcher_DefinitionUpdated;
                }
            }

            MatcherChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The event is re-raised with this wrapper as the sender, not the matcher.
        /// </summary>
        private void NmeaMatcher_DefinitionUpdated(object? sender, NmeaDefinition e) => NmeaDefinitionChanged?.Invoke(this, e);

        #endregion Other
    }
}
