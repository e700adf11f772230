using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeNia.WPF.Shared.TimeSource
{
    /// <summary>
    /// Several time sources of which one, the selected, gives the time. The first source is
    /// selected at the start; with no sources the computer's clock is used.
    /// </summary>
    public class CompositeTimeSource : ObservableObject, ITimeSourceService
    {
        private readonly List<ITimeSourceService> timeSources;
        private ITimeSourceService selected;

        public CompositeTimeSource(params ITimeSourceService[] timeSources)
        {
            this.timeSources = (timeSources ?? Array.Empty<ITimeSourceService>()).Where(t => t != null).ToList();
            selected = this.timeSources.FirstOrDefault();
        }

        public IReadOnlyList<ITimeSourceService> TimeSources => timeSources;

        /// <summary>
        /// Only one of <see cref="TimeSources"/> can be selected.
        /// </summary>
        public ITimeSourceService Selected
        {
            get => selected;
            set
            {
                if (value == null || !timeSources.Contains(value))
                {
                    throw new ArgumentException("The time source is not one of this composite's sources.", nameof(value));
                }
                Set(ref selected, value);
            }
        }

        public DateTimeOffset Now() => selected?.Now() ?? DateTimeOffset.Now;

        public override string ToString() => selected?.ToString() ?? "PC Time";
    }
}
