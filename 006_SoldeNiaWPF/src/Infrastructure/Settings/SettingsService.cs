using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// Holds the registered settings objects. Saving writes each of them to a store; loading
    /// finds each one's stored copy (same type and primary key) and hands it to the object, which
    /// takes what it needs from the copy.
    /// </summary>
    public class SettingsService
    {
        private readonly object sync = new();
        private readonly List<ISetting> settings = new();

        /// <summary>
        /// Raised with a message when a setting fails to take its stored copy.
        /// </summary>
        public event EventHandler<string> ApplySettingsError;

        public void Register(ISetting setting)
        {
            if (setting == null)
            {
                throw new ArgumentNullException(nameof(setting));
            }

            lock (sync)
            {
                if (!settings.Contains(setting))
                {
                    settings.Add(setting);
                }
            }
        }

        /// <summary>
        /// Applies the stored copy of each registered setting. A setting that has none keeps its
        /// values; one that fails is reported through <see cref="ApplySettingsError"/> and the
        /// others still load.
        /// </summary>
        public async Task LoadAsync(ICRUD crud)
        {
            var stored = crud.ReadAll().ToList();
            foreach (var setting in Registered())
            {
                var clone = stored.FirstOrDefault(s => PrimaryKeyAttribute.SameEntry(s, setting));
                if (clone == null)
                {
                    continue;
                }

                try
                {
                    await setting.ApplySettingsAsync(clone);
                }
                catch (Exception e)
                {
                    ApplySettingsError?.Invoke(this, $"{setting.GetType().Name}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Writes every registered setting to the store.
        /// </summary>
        public void Save(ICRUD crud)
        {
            foreach (var setting in Registered())
            {
                (setting as IPrepareToSave)?.PrepareToSave();
                crud.Update(setting);
            }
        }

        private List<ISetting> Registered()
        {
            lock (sync)
            {
                return settings.ToList();
            }
        }
    }
}
