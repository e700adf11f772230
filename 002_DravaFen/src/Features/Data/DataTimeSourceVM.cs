/*
 * Lets the settings UI choose one communicator from the shared input collection as the data source
 * of a DataTimeSource, and shows the last time it matched. Both SelectionChangedCmd and
 * ApplySettingsAsync end in the Selected setter. That setter points the time source at the
 * communicator and clears LatestData. The choice is kept only as text: PrepareToSave copies the
 * communicator's ToString into SelectedCommunicatorName, and ApplySettingsAsync looks that text up
 * again among the communicators present at that time.
 */
using GalaSoft.MvvmLight;

using GalaSoft.MvvmLight.Ioc;

using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;

using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Controls;
using GalaSoft.MvvmLight.CommandWpf;
using System.Reflection;

namespace DravaFen.Features.Data
{
    [Obfuscation(Exclude = true)]
    public class DataTimeSourceVM : ObservableObject, ISetting, IId, IPrepareToSave
    {
        /// <summary>
        /// Stays null on instances made by the id-only constructor, so setting Selected to a
        /// non-null value only works on instances made by the three-argument constructor.
        /// </summary>
        private readonly DataTimeSource timeSource;

        private DateTime latestData;

        public string SelectedCommunicatorName { get; set; } = string.Empty;

        // Serializes back. used to create copies of the source
        [JsonConstructor]
        public DataTimeSourceVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public DataTimeSourceVM(int id, DataIOCollectionVM inputs, DataTimeSource timeSource)
            : this(id)
        {
            InputCollection = inputs;
            this.timeSource = timeSource;
            timeSource.DateTimeMatched += (s, e) =>
            {
                LatestData = e;
            };

            // Any add or remove in the communicator list resets LatestData to DateTime.MinValue,
            // even when the selected communicator is still present.
            InputCollection.Communicators.CollectionChanged += (_, __) =>
            {
                LatestData = DateTime.MinValue;
            };
        }

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public DataIOCollectionVM InputCollection { get; }

        [JsonIgnore]
        public DateTime LatestData
        {
            get => latestData;

            private set
            {
                Set(ref latestData, value);
            }
        }

        private ISenderReceiver<CommunicationData>? selected;
        [JsonIgnore]
        public ISenderReceiver<CommunicationData>? Selected
        {
            get
            {
                return selected;
            }
            set
            {
                // Set returns false for an unchanged value, so picking the same communicator again
                // changes nothing. Setting null stores it but keeps the previous data source and
                // name.
                if (Set(ref selected, value)
                    && value is not null)
                {
                    SelectedCommunicatorName = value.ToString()!;
                    timeSource.DataSource = value;
                    LatestData = DateTime.MinValue;
                }
            }
        }

        private RelayCommand<SelectionChangedEventArgs>? selectionChangedCmd;

        [JsonIgnore]
        public RelayCommand<SelectionChangedEventArgs> SelectionChangedCmd
        {
            get
            {
                return selectionChangedCmd ??= new RelayCommand<SelectionChangedEventArgs>(s =>
                {
                    // A change that only removes items has no added item and leaves Selected as it
                    // was. Only the first added item is used, and only if it is a communicator.
                    if (s!.AddedItems.Count == 0)
                    {
                        return;
                    }

                    if (s.AddedItems[0] is ISenderReceiver<CommunicationData> selectedItem)
                    {
                        Selected = selectedItem;
                    }
                });
            }
        }

        public Task ApplySettingsAsync(object clone)
        {
            var inputShowClone = (DataTimeSourceVM)clone;
            SelectedCommunicatorName = inputShowClone.SelectedCommunicatorName;

            // Matching uses the exact ToString text of the communicators present now. If none
            // matches, Selected keeps its old value while the name holds the restored text, until
            // PrepareToSave overwrites it.
            if (!string.IsNullOrWhiteSpace(SelectedCommunicatorName))
            {
                var matchingItem = InputCollection.Communicators.FirstOrDefault(c => c.ToString() == SelectedCommunicatorName);
                if (matchingItem is not null)
                {
                    Selected = matchingItem; ;
                }
            }

            return Task.CompletedTask;
        }

        public void PrepareToSave()
        {
            SelectedCommunicatorName = Selected?.ToString() ?? string.Empty;
        }
    }
}
