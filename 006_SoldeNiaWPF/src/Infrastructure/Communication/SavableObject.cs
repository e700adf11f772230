using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Dispatch;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// A view model whose <see cref="Savable"/> properties are kept in an XML settings file under
    /// the element named by its <see cref="SettingsID"/>: each change through Set is written at
    /// once, and LoadSettingsAsync reads them back.
    /// </summary>
    public abstract class SavableObject : ObservableObject
    {
        protected readonly ISettingsService settings;
        private readonly IDispatcher dispatcher;

        /// <param name="settings">The settings file; with null nothing is saved or loaded.</param>
        /// <param name="id">The name of this object's element in the settings file.</param>
        /// <param name="loadSettings">Whether to read the stored values at once.</param>
        protected SavableObject(SubCXDoc settings, string id, IDispatcher dispatcher, bool loadSettings)
        {
            this.settings = settings;
            this.dispatcher = dispatcher;
            SettingsID = id;
            if (loadSettings)
            {
                SoldeNiaPropertySettings.LoadSettingsAsync(this, settings, dispatcher, SettingsID + "\\", "").Wait();
            }
        }

        public string ID => SettingsID.ID;

        public SettingsID SettingsID { get; protected set; }

        /// <summary>
        /// Reads the stored values of the Savable properties.
        /// </summary>
        public virtual Task LoadSettingsAsync() =>
            SoldeNiaPropertySettings.LoadSettingsAsync(this, settings, dispatcher, SettingsID + "\\", "");

        /// <summary>
        /// Writes the values of all Savable properties.
        /// </summary>
        public virtual void SaveSettings() =>
            SoldeNiaPropertySettings.SaveSettings(this, settings, SettingsID + "\\", "");

        /// <summary>
        /// Sets the field and raises PropertyChanged when the value changes; a Savable property's
        /// new value is written to the settings file.
        /// </summary>
        protected new bool Set<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (!base.Set(propertyName, ref field, newValue))
            {
                return false;
            }

            var name = SoldeNiaPropertySettings.SavedName(GetType().GetProperty(propertyName));
            if (settings != null && name != null)
            {
                settings.Update(SettingsID + "\\" + name, newValue, null, true);
            }

            return true;
        }
    }
}
