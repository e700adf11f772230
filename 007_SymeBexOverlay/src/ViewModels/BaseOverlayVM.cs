using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.EventArgsLibrary;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SymeBex.Overlay.ViewModels
{
    /// <summary>
    /// Base class for all overlay viewmodels.
    /// </summary>
    public abstract class BaseOverlayVM : SavableObject, IHelpProvider, ILogData
    {
        private string help;
        private RelayCommand removeCmd;
        private RelayCommand resetCmd;
        private RelayCommand toBackCmd;
        private RelayCommand toFrontCmd;

        /// <summary>
        /// Base class for all overlay viewmodels.
        /// </summary>
        /// <param name="id">Overlay Identifier</param>
        /// <param name="settings">Settings service</param>
        /// <param name="dispatcher">Dispatcher</param>
        public BaseOverlayVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(settings as SubCXDoc, id, dispatcher, false)
        {
            Dispatcher = dispatcher;
            Components.Add(this);
        }

        /// <summary>
        /// Action to run when this overlay is closed.
        /// </summary>
        public event EventHandler? Closed;

        /// <summary>
        /// Event to run when this overlay changes positions.
        /// </summary>
        public event EventHandler<Directions>? Moved;

        public event EventHandler<HelpEventArgs>? SourceChanged;

        /// <summary>
        /// Action to run when this overlay is closed.
        /// </summary>
        public Action CloseAction => new(() =>
        {
            Close();
            Closed?.Invoke(this, EventArgs.Empty);
        });

        /// <summary>
        /// List of all components of this overlay - used for exporting.
        /// </summary>
        public List<BaseOverlayVM> Components { get; } = [];

        /// <summary>
        /// Help file to use in helpView.
        /// </summary>
        public string Help
        {
            get => help;
            set => Set(nameof(Help), ref help, value);
        }

        /// <summary>
        /// Overlay minimize/maximize.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set => Set(nameof(IsExpanded), ref _isExpanded, value);
        }

        /// <summary>
        /// The identifier of this viewmodel i.e. parent's ID.
        /// </summary>
        public string OwnerID { get; set; }

        /// <summary>
        /// Command to delete this overlay.
        /// </summary>
        public RelayCommand RemoveCmd => removeCmd ??= new RelayCommand(() =>
        {
            Close();
            Closed?.Invoke(this, EventArgs.Empty);
        });

        /// <summary>
        /// Command to reset this overlay to original state.
        /// </summary>
        public RelayCommand ResetCmd => resetCmd ??= new RelayCommand(Reset);

        /// <summary>
        /// Command to send this overlay behind others.
        /// </summary>
        public RelayCommand ToBackCmd => toBackCmd ??= new RelayCommand(() =>
        {
            Moved?.Invoke(this, Directions.ToBack);
        });

        /// <summary>
        /// Command to bring this overlay in front of others.
        /// </summary>
        public RelayCommand ToFrontCmd => toFrontCmd ??= new RelayCommand(() =>
        {
            Moved?.Invoke(this, Directions.ToFront);
        });

        /// <summary>
        /// Dispatcher for async tasks. Use this dispatcher if your object may be created offthread.
        /// </summary>
        protected IDispatcher Dispatcher { get; }

        /// <summary>
        /// Use to close or hide this overlay.
        /// </summary>
        public virtual void Close()
        {
            
        }

        /// <summary>
        /// Get the data of this overlay for logging.
        /// </summary>
        /// <returns></returns>
        public string GetLogData() => ToJSON();

        /// <summary>
        /// Loads the settings of every component of this overlay.
        /// </summary>
        public override async Task LoadSettingsAsync()
        {
            foreach (var component in Components)
            {
                // Components load one after another, all under this overlay's SettingsID plus a
                // backslash. Null entries are skipped.
                if (component != null)
                    await SoldeNiaPropertySettings.LoadSettingsAsync(component, settings, Dispatcher, SettingsID + "\\", "");
            }
        }

        /// <summary>
        /// Collapses this overlay.
        /// </summary>
        public void Minimize()
        {
            IsExpanded = false;
        }

        /// <summary>
        /// Sets up this overlay with the given parameter.
        /// </summary>
        /// <param name="param"></param>
        public virtual void OverlaySetup(object param)
        {

        }

        /// <summary>
        /// Removes the settings of this overlay.
        /// </summary>
        public virtual void Remove()
        {
            settings.Remove(SettingsID.ID);
        }

        /// <summary>
        /// Resets this overlay to original state.
        /// </summary>
        public virtual void Reset()
        {

        }

        /// <summary>
        /// Get the JSON representation of this overlay.
        /// </summary>
        /// <returns></returns>
        public string ToJSON()
        {
            // Type is the full type name, which OverlayParser resolves with Type.GetType. Each
            // component is exported through its own GetPropertyObject.
            var export = new
            {
                OwnerID,
                ID,
                Components = Components.Select(o => o.GetPropertyObject()),
                Type = GetType().ToString(),
            };

            var json = JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = false, ReferenceHandler = ReferenceHandler.IgnoreCycles });

            return json;
        }

        /// <summary>
        /// Update Callback if remote server is available.
        /// </summary>
        /// <param name="vm"></param>
        public virtual void UpdateCallback(SoldeNiaOverlayVM vm)
        {

        }

        /// <summary>
        /// Sets and raises the System.ComponentModel.INotifyPropertyChanged.PropertyChanged
        /// event if needed.
        /// </summary>
        /// <typeparam name="T">The type of the property that changed.</typeparam>
        /// <param name="propertyName">
        /// (optional) The name of the property that changed. Inferred from the calling method
        /// if not provided.
        /// </param>
        /// <param name="field">
        /// the property field's current value.
        /// </param>
        /// <param name="newValue">
        /// The property's new value.
        /// </param>
        protected new bool Set<T>(string propertyName, ref T field, T newValue)
        {
            // Settings are written only when the value actually changed and the property carries
            // [Savable]. The key is SettingsID + "\" + SaveAsName, or the property name when
            // SaveAsName is empty. propertyName must name a public property of the runtime type,
            // or the attribute lookup throws.
            var changed = base.Set(propertyName, ref field, newValue);
            if (changed) {
                var setting = GetType().GetProperty(propertyName).
                                GetCustomAttributes(true).OfType<Savable>().FirstOrDefault();
                if (settings != null && setting != null) {
                    string identifier = !string.IsNullOrEmpty(setting.SaveAsName) ? setting.SaveAsName : propertyName;
                    settings.Update(SettingsID + "\\" + identifier, newValue, null, true);
                }
            }

            return changed;
    }

        /// <summary>
        /// Get a JSON object representation of this object.
        /// </summary>
        /// <returns></returns>
        public abstract object GetPropertyObject();
        /// <summary>
        /// Overlays start expanded.
        /// </summary>
        private bool _isExpanded = true;
    }
}
