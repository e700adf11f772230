using GalaSoft.MvvmLight;
using SoldeNia.Standard.SoldeNiaPresenter.Models;
using SoldeNia.WPF.Infrastructure.Communication;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.ViewModels
{
    /// <summary>
    /// Provides helper methods for working with <see cref="DataEntry"/> data strings.
    /// </summary>
    public static class DataEntryHelpers
    {
        /// <summary>
        /// Gets the header portion of a raw data entry string.
        /// </summary>
        /// <param name="entry">The data entry to inspect.</param>
        /// <returns>
        /// The first comma-delimited token of <see cref="DataEntry.Data"/>,
        /// or an empty string when no header can be resolved.
        /// </returns>
        public static string GetHeader(this DataEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            // A null Data gives an empty header; for "$GPGGA,123,..." the header is "$GPGGA".
            var tokens = entry.Data?.Split(',') ?? Array.Empty<string>();
            return tokens.FirstOrDefault() ?? string.Empty;
        }
    }

    /// <summary>
    /// View model that exposes an editable <see cref="DataEntry"/> together with its matching
    /// <see cref="NmeaDefinition"/> and a <see cref="NmeaField"/> collection.
    /// </summary>
    public class DataEntryVM : ObservableObject
    {
        private readonly IEnumerable<NmeaDefinition> definitions;
        private NmeaDefinition definition;
        private DataEntry entry;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataEntryVM"/> class with no entry loaded.
        /// </summary>
        /// <param name="definitions">The available NMEA definitions used to resolve the entry header.</param>
        public DataEntryVM(IEnumerable<NmeaDefinition> definitions)
            : this(definitions, null)
        {
        }

        /// <summary>
        /// Gets the field collection of this view model.
        /// </summary>
        public ObservableCollection<NmeaField> Fields { get; } = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataEntryVM"/> class.
        /// </summary>
        /// <param name="definitions">The available NMEA definitions used to match the entry header.</param>
        /// <param name="entry">The data entry represented by this view model.</param>
        public DataEntryVM(IEnumerable<NmeaDefinition> definitions, DataEntry entry)
        {
            this.definitions = definitions;
            this.entry = entry;
            EntryUpdated();
        }

        /// <summary>
        /// Occurs when one of the parsed field names changes and consumers need to refresh
        /// their aggregated field-header state.
        /// </summary>
        public event EventHandler FieldNamesUpdated;

        /// <summary>
        /// Gets or sets the NMEA definition that matches the current entry header.
        /// </summary>
        public NmeaDefinition Definition
        {
            get => definition;
            set => Set(nameof(Definition), ref definition, value);
        }

        /// <summary>
        /// Gets or sets the wrapped data entry.
        /// </summary>
        public DataEntry Entry
        {
            get => entry;
            set
            {
                if (Set(nameof(Entry), ref entry, value))
                {
                    // Runs on a pool thread, so Definition and the change notices are raised from
                    // there, and a quick second change may race with this one.
                    Task.Run(() => EntryUpdated());
                }
            }
        }

        /// <summary>
        /// Gets the header token extracted from the current entry data.
        /// </summary>
        public string Header => entry.GetHeader();

        /// <summary>
        /// Resolves the matching definition and notifies header and field changes when the wrapped entry changes.
        /// </summary>
        private void EntryUpdated()
        {
            // Without an entry the previous Definition is kept instead of being cleared.
            if (entry == null)
            {
                return;
            }

            // The first definition whose header equals the token exactly; with no match Definition
            // becomes null. Throws if definitions is null.
            Definition = definitions.FirstOrDefault(d => d.Header == Header);

            RaisePropertyChanged(nameof(Header));
            // Fields is raised even though its contents are not changed here.
            RaisePropertyChanged(nameof(Fields));
        }

        /// <summary>
        /// Relays name changes from a field to consumers of the view model.
        /// </summary>
        private void NewField_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only name changes are relayed, so other field edits do not make consumers rebuild
            // their header state.
            if (e.PropertyName == nameof(NmeaField.Name))
            {
                FieldNamesUpdated?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
