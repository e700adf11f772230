/*
 * Keeps a bindable set of matchers, output fields, an output string and an enabled flag beside a
 * current definition, and announces each new definition through DefinitionChanged. Every
 * constructor funnels into the two-argument one, which adopts the given matcher collection and
 * listens for additions to it. A list of candidate definitions is supplied later through SetDefs
 * and is read when the update command runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Views;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.Core.Desktop.Models
{
    public class DataConsolidator : ObservableObject, INotifier
    {
        private RelayCommand<NmeaField> addCmd;
        private RelayCommand clearCmd;
        private NmeaDefinition definition;
        private IEnumerable<NmeaDefinition> defs;
        private bool isEnabled;
        private string output;
        private RelayCommand updateDefCmd;
        public ObservableCollection<NmeaMatcher> NmeaMatchers { get; } =
            new ObservableCollection<NmeaMatcher>();
        public ObservableCollection<NmeaField> OutputFields { get; } = new ObservableCollection<NmeaField>();

        /// <summary>
        /// MvvmLight's SimpleIoc picks this parameterless constructor when it builds the class, so
        /// a resolved instance starts with an empty matcher collection and no definition.
        /// </summary>
        [PreferredConstructor]
        public DataConsolidator() : this(new ObservableCollection<NmeaMatcher>())
        {
        }

        public DataConsolidator(ObservableCollection<NmeaMatcher> nmeaMatchers) : this(nmeaMatchers, null)
        {
        }

        public DataConsolidator(NmeaDefinition def) : this(new ObservableCollection<NmeaMatcher>(), def)
        {
        }

        /// <summary>
        /// The def argument is stored through Definition, which raises the change notifications.
        /// </summary>
        public DataConsolidator(ObservableCollection<NmeaMatcher> nmeaMatchers, NmeaDefinition def)
        {
            // Replaces the collection made by the property initializer, so the caller and this
            // object share one matcher collection instance.
            NmeaMatchers = nmeaMatchers;
            // With a null def nothing is raised, because the field already holds null and Set
            // reports no change.
            Definition = def;
            // NmeaMatchers is get-only, so this subscription stays tied to the collection passed
            // in for the object's whole life.
            nmeaMatchers.CollectionChanged += NmeaMatchers_CollectionChanged;
        }

        public RelayCommand<NmeaField> AddCmd
        {
            get
            {
                return addCmd
                       ?? (addCmd = new RelayCommand<NmeaField>(f =>
                       {
                       }));
            }
        }

        public RelayCommand ClearCmd
        {
            get { return clearCmd ?? (clearCmd = new RelayCommand(() => { })); }
        }

        public NmeaDefinition Definition
        {
            get { return definition; }
            set
            {
                // Set returns false when the new value equals the current one, so
                // DefinitionChanged fires only on a real change and carries the new definition.
                if (Set(ref definition, value))
                {
                    DefinitionChanged?.Invoke(this, Definition);
                }
            }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { Set(ref isEnabled, value); }
        }

        public string Output
        {
            get { return output; }
            set { Set(ref output, value); }
        }

        public RelayCommand UpdateDefCmd
        {
            get
            {
                return updateDefCmd
                       ?? (updateDefCmd = new RelayCommand(() =>
                       {
                           UpdateDefinition();
                       }));
            }
        }

        public event EventHandler<NmeaDefinition> DefinitionChanged;

        public event EventHandler<string> HeaderChanged;

        public event EventHandler<NotifyEventArgs> Notify;

        public void SetDefs(IEnumerable<NmeaDefinition> defs)
        {
            this.defs = defs;
        }

        private void NmeaMatchers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removals, moves and resets arrive with NewItems set to null and are ignored.
            if (e.NewItems == null)
            {
                return;
            }

            foreach (NmeaMatcher f in e.NewItems)
            {
            }
        }

        private void UpdateDefinition()
        {
            // Without an earlier SetDefs call the update command returns at once.
            if (defs == null)
            {
                return;
            }
        }
    }
}
