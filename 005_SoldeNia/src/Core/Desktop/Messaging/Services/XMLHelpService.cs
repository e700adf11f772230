using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Views;
using SoldeNia.Core.Desktop.EventArgsLibrary;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Notifications;
using SymeBex.Messaging.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Messaging.Services
{
    /// <summary>
    /// loads help and tool tip dictionaries from a passed-in settings service and provides access to the insertion of a tool tip and search functions
    /// </summary>
    public class XMLHelpService : IHelpService, INotifier, ILoader<string, string>
    {
        /// <summary>
        /// Holds attributes by entry name and then by attribute name. Loading more data adds new
        /// values and overwrites existing ones.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> helpDictionary =
            new Dictionary<string, Dictionary<string, string>>();

        private readonly Dictionary<string, string> shortcuts = new Dictionary<string, string>();
        private RelayCommand<string> getHelpCmd;
        private string help = "";

        public XMLHelpService()
        {
            // Registers with the message router at construction, so every instance becomes a
            // routed notifier.
            MessageRouter.Instance.Add(this);
        }

        /// <summary>
        ///     Constructor that loads the help entries from the given settings.
        /// </summary>
        /// <remarks>
        /// Ideally this would just be an IOC command with the XmlSettingsService instantiated as the concrect service,
        /// however, a windowless control cannot be made the main window and if made a non-main window the DataContext will be lost.
        /// </remarks>
        /// <param name="settings">The service used for looking up help information.</param>
        public XMLHelpService(ISettingsService settings) : this()
        {
            AddToRepository(settings);
        }

        /// <summary>
        /// RelayCommand that executes a GetHelp() call to retrieve the text for validation.
        /// </summary>
        public RelayCommand<string> GetHelpCmd
        {
            get { return getHelpCmd ?? (getHelpCmd = new RelayCommand<string>(GetHelp)); }
        }

        /// <summary>
        /// Acceses the helptext for the collection.
        /// </summary>
        public string Help
        {
            get { return help; }
            private set
            {
                if (help != value)
                {
                    help = value;
                }
            }
        }

        /// <summary>
        /// Adds the information from the settings to the repository
        /// </summary>
        /// <param name="settings">The settings service thta provides the XML read from file.</param>
        public void AddToRepository(ISettingsService settings)
        {
            // Only the settings under the "SoldeNia" key are loaded.
            foreach (XInfo x in settings.LoadAll("SoldeNia"))
            {
                string key = x.Name;
                if (!helpDictionary.Keys.Contains(key))
                    helpDictionary.Add(key, new Dictionary<string, string>());

                foreach (var child in x.Attributes)
                {
                    if (!helpDictionary[key].ContainsKey(child.Key))
                        helpDictionary[key].Add(child.Key, child.Value);
                    else
                    {
                        helpDictionary[key][child.Key] = child.Value;
                    }
                }

                if (x.Attributes.ContainsKey("shortcut"))
                {
                    var shortcutList = new List<string>();

                    // Handle comma-separated shortcutKeys when present; fallback to shortcut value.
                    if (x.Attributes.ContainsKey("shortcutKey"))
                    {
                        // shortcutKey takes priority over shortcut. Its comma list is not trimmed,
                        // so "A, B" gives the key " B".
                        shortcutList = x.Attributes["shortcutKey"].Split(',').ToList();
                    }
                    else
                    {
                        shortcutList.Add(x.Attributes["shortcut"]);
                    }
                    foreach (string? i in shortcutList)
                    {
                        // The first entry to claim a shortcut keeps it, so later entries with the
                        // same key are ignored.
                        if ( !shortcuts.ContainsKey(i))
                            shortcuts.Add(i, x.Name);
                    }
                }
            }
        }

        /// <summary>
        ///     loads the data found in the settings service to the the library of help
        /// </summary>
        /// <param name="settings"></param>
        public async Task AddToRepositoryAsync(ISettingsService settings)
        {
            // The dictionaries are not locked, so this must not run alongside other loads or
            // lookups.
            await Task.Run(() => AddToRepository(settings));
        }

        public void GetHelp(string entry)
        {
            // An empty key is treated as a setup mistake in the calling control, not as a missing
            // entry.
            if (string.IsNullOrEmpty(entry))
            {
                throw new NotImplementedException("Control HelpKey must be set.\nie. HelpKey=\"InitializeVideo\"");
            }

            // Spaces, ampersands and both slashes are removed, so "Save / Load" looks up
            // "SaveLoad". The loaded names are stored without this change.
            entry = Validate(entry);

            // Error checking
            if (!helpDictionary.ContainsKey(entry))
            {
                // A placeholder is stored for unknown keys, so later lookups of that key find it
                // and no longer miss.
                helpDictionary.Add(entry, new Dictionary<string, string>());
                helpDictionary[entry].Add("title", "Entry does not exist.");
                helpDictionary[entry].Add("info", "Entry does not exist.");
                helpDictionary[entry].Add("shortcut", "");
            }

            // Entries loaded without a title or info attribute throw KeyNotFoundException here,
            // while a missing shortcut falls back to empty.
            string title = helpDictionary[entry]["title"];
            string info = helpDictionary[entry]["info"];
            string shortcut = helpDictionary[entry].ContainsKey("shortcut") ? helpDictionary[entry]["shortcut"] : string.Empty;
            HelpEventArgs helpArgs = new HelpEventArgs(title, info, shortcut);

            // Help raises no change notification, so bound views see it only when they read it
            // again.
            Help = info;
            OnSourceChanged(helpArgs);
            OnNotify(new NotifyEventArgs(helpArgs.ToString(), MessageTypes.Info));
        }

        public event EventHandler<HelpEventArgs> SourceChanged;

        public string Load(string key)
        {

            // Returns an empty string for an unknown shortcut, never null.
            if (!shortcuts.ContainsKey(key))
                return string.Empty;
            return shortcuts[key];
        }

        /// <summary>
        /// notifies asubcriber that there has been a change
        /// </summary>
        /// <param name="e">The event containing the information that has changed.</param>
        public void OnNotify(NotifyEventArgs e)
        {
            Notify?.Invoke(this, e);
        }

        public event EventHandler<NotifyEventArgs> Notify;

        private static string Validate(string entry)
        {
            return entry.Replace(" ", "").Replace("&", "").Replace("/", "").Replace("\\", "");
        }

        private void OnSourceChanged(HelpEventArgs e)
        {
            SourceChanged?.Invoke(this, e);
        }
    }
}
