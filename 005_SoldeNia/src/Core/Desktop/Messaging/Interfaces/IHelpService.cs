using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.EventArgsLibrary;
using SoldeNia.WPF.Infrastructure.Communication;
using System;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Messaging.Interfaces
{
    /// <summary>
    /// This interface uses the "Repository" pattern to store and retrieve requested documents
    /// using a known key.
    /// </summary>
    public interface IHelpService
    {
        #region Events

        /// <summary>
        /// The event that notifies a requesting view that there has been a change. This is only called when starting or adding
        /// new documents.
        /// </summary>
        event EventHandler<HelpEventArgs>? SourceChanged;

        #endregion Events

        #region Properties

        /// <summary>
        /// A command to get help on a view, based on a reference value. In practice this could be used as a static resource
        /// to retrieve help based on a key in a document. It can be used to get help depending on a ContentControl's
        /// DataContext.FriendlyName value, or a combination of key and the content value using MultiBinding.
        /// </summary>
        public RelayCommand<string> GetHelpCmd { get; }

        /// <summary>
        /// The help read from SourceChanged. This is the content of a file located at Path.Join(LocalFolder, entry)
        /// </summary>
        public string Help { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Read the data to load all help documents in SoldeNia folder. This is only needed when setting up the service, so that
        /// it knows what it has already loaded and will ignore repeats.
        /// </summary>
        public void AddToRepository(ISettingsService settings);

        /// <summary>
        /// The async version of AddToRepository.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public Task AddToRepositoryAsync(ISettingsService settings);

        /// <summary>
        /// Make a document 'request' by key-only. This assumes that AddToRepository() has already been called.
        /// </summary>
        /// <param name="entry">The key to use when retrieving the help document. This is the type name of an object, lacking namespace.</param>
        public void GetHelp(string entry);

        #endregion Methods
    }
}
