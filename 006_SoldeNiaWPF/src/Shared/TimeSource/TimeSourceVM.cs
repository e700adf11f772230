using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.TimeSource
{
    /// <summary>
    /// The choice of the program's time source. Only the name of the chosen source is saved; on
    /// load the source of that name is chosen again, and nothing changes when none has it.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TimeSourceVM : ObservableObject, ISetting, IId
    {
        private readonly CompositeTimeSource timeSource;

        // Used by the settings store to build the saved copy.
        public TimeSourceVM()
        {
        }

        public TimeSourceVM(CompositeTimeSource timeSource)
        {
            this.timeSource = timeSource;
            SelectedTimeSourceName = timeSource.Selected?.ToString() ?? string.Empty;
        }

        public int Id { get; set; }

        public string SelectedTimeSourceName { get; set; } = string.Empty;

        [JsonIgnore]
        public IEnumerable<ITimeSourceService> TimeSources => timeSource?.TimeSources ?? Enumerable.Empty<ITimeSourceService>();

        [JsonIgnore]
        public ITimeSourceService SelectedTimeSource
        {
            get => timeSource?.Selected;
            set
            {
                if (timeSource == null || value == null || ReferenceEquals(value, timeSource.Selected))
                {
                    return;
                }
                timeSource.Selected = value;
                SelectedTimeSourceName = value.ToString();
                RaisePropertyChanged(nameof(SelectedTimeSource));
            }
        }

        public Task ApplySettingsAsync(object clone)
        {
            var name = (clone as TimeSourceVM)?.SelectedTimeSourceName;
            var match = TimeSources.FirstOrDefault(t => !string.IsNullOrWhiteSpace(name) && t.ToString() == name);
            if (match != null)
            {
                SelectedTimeSource = match;
            }
            return Task.CompletedTask;
        }
    }
}
