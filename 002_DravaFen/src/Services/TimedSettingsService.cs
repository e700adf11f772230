/*
 * Keeps registered settings in a JSON file and saves them on a repeating timer. The parameterless
 * constructor uses a two-minute interval and Settings\settings.json under the current working
 * directory. The main constructor loads the file, forwards apply errors and starts the timer at
 * once. Objects passed to Register share one SettingsService, which LoadAsync reads into and Save
 * writes from.
 */
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace DravaFen.Services
{
    public class TimedSettingsService
    {
        private readonly ICRUD settingsCrud;
        private SettingsService settings = new SettingsService();

        public TimedSettingsService()
            : this(TimeSpan.FromMinutes(2), new FileInfo(Path.Combine(new DirectoryInfo("Settings\\").FullName, "settings.json"))) { }


        /// <summary>
        /// Marks this constructor as the one the MvvmLight container uses.
        /// </summary>
        [PreferredConstructor]
        public TimedSettingsService(TimeSpan interval, JSONFileCRUD crud)
        {
            crud.Load();

            this.settingsCrud = crud ?? throw new ArgumentNullException(nameof(crud));

            settings.ApplySettingsError += (s, e) => ApplySettingsError?.Invoke(s, e);

            var timer = new Timer(interval.TotalMilliseconds);
            // The timer repeats, so Save runs each interval on a thread-pool thread; nothing here
            // stops it.
            timer.Elapsed += (_,__) => Save();
            timer.Start();
        }

        public TimedSettingsService(TimeSpan interval, FileInfo settingsFile) 
            : this(interval, new JSONFileCRUD(settingsFile)) { }

        public async Task LoadAsync()
        {
            // Any failure is caught here, so SettingsLoaded is not raised and the caller sees no
            // exception.
            try
            {
                await settings.LoadAsync(settingsCrud);
                SettingsLoaded?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                Console.WriteLine();
            }
        }

        public void Register(ISetting o) => this.settings.Register(o);
        public void Save()
        {
            if (settingsCrud is null) return;

            settings.Save(settingsCrud);
        }

        public event EventHandler<string> ApplySettingsError;
        public event EventHandler SettingsLoaded;
    }
}
