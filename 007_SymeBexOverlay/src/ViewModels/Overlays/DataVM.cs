/*
 * Shows values from the selected data source as overlay text, by filling a user-editable Format
 * template. The source is picked from InputCollection, and the name it is saved under lets it be
 * reopened after a settings load or when the communicator list changes. In DefinedData mode,
 * key/value sets from dataRepo are stored with a timestamp in the locked data dictionary and
 * merged into Format. A one-second timer drops entries more than ttl old. In every other mode, raw
 * received strings go to Matcher, and its MatchUpdated result becomes the text.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class DataVM : CommunicationOverlayVM
    {
        /// <summary>
        /// Runs every 1000 ms on a thread-pool thread, which is why every access to data is done
        /// under lock(data).
        /// </summary>
        private readonly System.Timers.Timer cleanupTimer = new(1000);
        private readonly DefinedDataRepo dataRepo;
        /// <summary>
        /// Entries not refreshed for 10 seconds are removed by CleanupTimer_Elapsed, so a value
        /// that stops arriving disappears from the text within about 11 seconds.
        /// </summary>
        private readonly TimeSpan ttl = TimeSpan.FromSeconds(10);
        private RelayCommand addDefinitionCmd;
        /// <summary>
        /// Maps a definition key to its latest non-empty value and the local time it was received.
        /// </summary>
        private Dictionary<string, (string, DateTime)> data = [];
        private string format = string.Empty;
        /// <summary>
        /// Holds the name of the last non-null selection, so a source that vanishes from the list
        /// can be reselected by name when it reappears.
        /// </summary>
        private string lastSelected;
        private MatchTypes matchType;
        private ISenderReceiver<CommunicationData> selected;
        private string selectedDefinition;
        private string selectedString;
        private RelayCommand<SelectionChangedEventArgs> selectionChangedCmd;

        public DataVM(string id, ISettingsService settings, DataIOCollectionVM inputs, IDispatcher dispatcher, DefinedDataRepo dataRepo) : base(id, settings, dispatcher)
        {
            // The text child starts with the placeholder "UDP" until data or a match result
            // replaces it.
            TextOverlay = new TextVM(id, settings, dispatcher) { TextOverlay = "UDP" };
            Components.Add(TextOverlay);
            Components.AddRange(TextOverlay.Components);

            this.dataRepo = dataRepo;
            InputCollection = inputs;
            InputCollection.Communicators.CollectionChanged += Communicators_CollectionChanged;

            this.dataRepo.DataUpdated += DataRepo_DataUpdated;
            cleanupTimer.Elapsed += CleanupTimer_Elapsed;
            cleanupTimer.Start();
        }

        public RelayCommand AddDefinitionCmd => addDefinitionCmd ?? (addDefinitionCmd = new RelayCommand(() =>
        {
            if (string.IsNullOrEmpty(SelectedDefinition))
            {
                return;
            }

            // Appends a placeholder for the chosen key, e.g. "Speed" turns Format "Depth: {Depth}
            // " into "Depth: {Depth} {Speed}".
            Format += "{" + SelectedDefinition + "}";
        }));

        [Savable]
        public string Format { get => format; set => Set(ref format, value); }

        public ObservableCollection<string> IncomingDataDefinitions { get; } = [];

        public DataIOCollectionVM InputCollection { get; }

        [Savable]
        public MatchTypes MatchType
        {
            get => matchType;
            set
            {
                if (!Set(ref matchType, value))
                {
                    return;
                }

                // Matcher is only told about a real change, since Set returns false when the value
                // is unchanged.
                Matcher.MatchType = value;
            }
        }

        /// <summary>
        /// SelectedString follows the selection's ToString() and is what gets saved; lastSelected
        /// is left untouched when the selection is cleared.
        /// </summary>
        public ISenderReceiver<CommunicationData> Selected { get => selected; set { if (Set(ref selected, value)) { SelectedString = value?.ToString(); } if (value != null) { lastSelected = SelectedString; } } }

        public string SelectedDefinition { get => selectedDefinition; set => Set(ref selectedDefinition, value); }

        [Savable]
        public string SelectedString { get => selectedString; set => Set(ref selectedString, value); }

        public RelayCommand<SelectionChangedEventArgs> SelectionChangedCmd => selectionChangedCmd
        ?? (selectionChangedCmd = new RelayCommand<SelectionChangedEventArgs>(s =>
        {
            // The previously selected communicator is unsubscribed first, so one source never
            // feeds this overlay twice after switching.
            if (s.RemovedItems.Count > 0)
            {
                if (s.RemovedItems[0] as ISenderReceiver<CommunicationData> is { } comm)
                {
                    comm.DataReceived -= SenderReceiver_DataReceived;
                }
            }

            if (Selected != null)
            {
                if (Selected is ISenderReceiver<CommunicationData> selected)
                {
                    selected.DataReceived += SenderReceiver_DataReceived;
                }
            }

            if (Selected == null)
            {
                return;
            }

            // The key list is rebuilt for the new source from what dataRepo already holds for it,
            // and stays empty if the repo has nothing for it.
            IncomingDataDefinitions.Clear();
            if (!dataRepo.Data.ContainsKey(Selected))
            {
                return;
            }

            foreach (var key in dataRepo.Data[Selected].GetData().Select(v => v.Key))
            {
                IncomingDataDefinitions.Add(key);
            }

            if (string.IsNullOrEmpty(Format.Trim()))
            {
                // A blank Format gets a default of one line per key, e.g. keys Speed and Depth
                // give "Speed: {Speed}\nDepth: {Depth}".
                Format = string.Join("\n", IncomingDataDefinitions.Select(d => d + ": {" + d + "}"));
            }
        }));

        public TextVM TextOverlay { get; }

        public override void Close()
        {
            Matcher.MatchUpdated -= Matcher_MatchUpdated;
            Matcher.Close();

            if (Selected != null)
            {
                Selected.DataReceived -= SenderReceiver_DataReceived;
            }

            dataRepo.DataUpdated -= DataRepo_DataUpdated;
            cleanupTimer.Elapsed -= CleanupTimer_Elapsed;

            base.Close();
        }

        public override object GetPropertyObject()
        {
            // Returns only the hash code, so this overlay contributes no property values of its
            // own.
            return GetHashCode();
        }

        public async override Task LoadSettingsAsync()
        {
            if (Matcher != null)
            {
                await Matcher.LoadSettingsAsync();
            }

            // The match mode is taken from the Matcher's loaded settings, so the two stay in step
            // before the base settings are applied.
            MatchType = Matcher.MatchType;

            await base.LoadSettingsAsync();
            if (!string.IsNullOrEmpty(SelectedString))
            {
                lastSelected = SelectedString;
                // The saved source name is resolved against the current communicators; if it is
                // not present yet, Communicators_CollectionChanged retries with lastSelected.
                OpenDataSourceByName(SelectedString);
            }
        }

        public override string ToString()
        {
            return TextOverlay.ToString();
        }

        protected override void Matcher_MatchUpdated(object sender, string e)
        {
            TextOverlay.TextOverlay = e;
        }

        protected override void TimeoutTimer_Tick(object sender, EventArgs e)
        {
            TextOverlay.TextOverlay = "Connection Timeout";
            StopTimeout(this, "Connection Lost");
        }

        private void CleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            List<KeyValuePair<string, (string, DateTime)>> removed;
            lock (data)
            {
                // An entry stamped at 12:00:00 passes the ttl check until 12:00:10, and the first
                // tick after that removes it.
                removed = data.Where(d => d.Value.Item2 < (DateTime.Now - ttl)).ToList();
                foreach (var r in removed)
                {
                    if (r.Key != null)
                    {
                        data.Remove(r.Key);
                    }
                }
            }

            // The overlay is updated outside the lock, as the data handler does, so no lock is
            // held while the text change reaches the overlay's listeners.
            if (removed.Any())
            {
                UpdateOverlay();
            }
        }

        private void Communicators_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (Selected == null)
            {
                // Only retries when nothing is selected, so an existing choice is never replaced
                // by list changes.
                OpenDataSourceByName(lastSelected);
            }
        }

        private void OpenDataSourceByName(string sourceName)
        {
            Selected = InputCollection.Communicators.FirstOrDefault(c => c.ToString() == sourceName);
            if (Selected != null)
            {
                Selected.DataReceived += SenderReceiver_DataReceived;
            }
        }

        private void DataRepo_DataUpdated(object sender, Dictionary<string, string> e)
        {
            // Updates from any repo source other than the current selection are ignored.
            if (sender != Selected)
            {
                return;
            }

            if (MatchType != MatchTypes.DefinedData)
            {
                return;
            }

            if (e == null || e.Count == 0)
            {
                return;
            }

            foreach (var key in e.Keys)
            {
                // IncomingDataDefinitions is bound to the view, so new keys are added through the
                // dispatcher thread.
                Dispatcher.Invoke(() =>
                {
                    if (!IncomingDataDefinitions.Contains(key))
                    {
                        IncomingDataDefinitions.Add(key);
                    }
                });
            }

            foreach (var i in e)
            {
                // Empty values are skipped, leaving the previous value shown until it expires.
                if (!string.IsNullOrEmpty(i.Value))
                {
                    lock (data)
                    {
                        data.Update(i.Key, (i.Value, DateTime.Now));
                    }
                }
            }

            UpdateOverlay();
        }

        private async void SenderReceiver_DataReceived(object sender, string e)
        {
            // In DefinedData mode values arrive through DataRepo_DataUpdated instead, so raw
            // strings are not parsed here.
            if (MatchType == MatchTypes.DefinedData)
            {
                return;
            }

            await Matcher.ParseAsync(e);
            InvokeDataRecieved(e);
        }

        private void UpdateOverlay()
        {
            KeyValuePair<string, (string, DateTime)>[] snapshot;
            lock (data)
            {
                // The copy lets the template be filled without holding the lock.
                snapshot = data.ToArray();
            }

            if (string.IsNullOrEmpty(Format))
            {
                Format = string.Join("\n", snapshot.Select(d => d.Key + ": {" + d.Key + "}"));
            }

            var temp = Format;
            foreach (var d in snapshot)
            {
                // Each "{key}" is replaced by its value, e.g. Format "Speed: {Speed}" with Speed =
                // "12" gives "Speed: 12"; placeholders with no stored entry stay as literal text.
                temp = temp.Replace("{" + d.Key + "}", d.Value.Item1);
            }

            TextOverlay.TextOverlay = temp;
        }
    }
}
