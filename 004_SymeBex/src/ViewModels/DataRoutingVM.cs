using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SymeBex.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class DataRoutingVM : ObservableObject
        , ISetting
        , IId
    {
        /// <summary>
        /// Null when the JSON constructor is used; Add and Remove guard their calls with ?. so a
        /// deserialized instance can still edit its collection.
        /// </summary>
        readonly DataRoutingService dataService;
        readonly IDispatcher dispatcher;

        RelayCommand<ICommunicator> addCmd;
        ISenderReceiver<CommunicationData> inputToAdd;
        RelayCommand<ISenderReceiver<CommunicationData>> removeCmd;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataRoutingVM"/> class.
        /// Used by the JSON serializer.
        /// </summary>
        /// <param name="id">A unique identifier for the view model instance.</param>
        [JsonConstructor]
        public DataRoutingVM(int id) { Id = id; }
        /// <summary>
        /// Initializes a new instance of the <see cref="DataRoutingVM"/> class.
        /// </summary>
        /// <param name="outputService">The service used to route data to the output destinations.</param>
        /// <param name="id">A unique identifier for the view model instance.</param>
        /// <param name="dispatcher">The dispatcher used to invoke actions on the UI thread.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="outputService"/> or <paramref name="dispatcher"/> is <see langword="null"/>.
        /// </exception>
        [PreferredConstructor]
        public DataRoutingVM(DataRoutingService outputService, int id, IDispatcher dispatcher)
            : this(id)
        {
            // The preferred constructor rejects null services, so only the JSON path leaves these
            // fields empty.
            dataService = outputService ?? throw new ArgumentNullException(nameof(outputService));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <summary>
        /// Gets the command used to add a communicator to the data routing collection.
        /// </summary>
        /// <remarks>
        /// The generated <see cref="RelayCommand{T}"/> is lazily created and cached on 
        /// first access. It adds a communicator to the collection if it is non-null, 
        /// and reports whether the communicator can execute based on its connection state.
        /// </remarks>
        [JsonIgnore]
        public RelayCommand<ICommunicator> AddCmd
            => addCmd ?? (addCmd = new RelayCommand<ICommunicator>(c => Add(c), c => c?.IsConnected ?? false));
        /// <summary>
        /// Excluded from JSON; the live communicators are not persisted, only InputToAddType is,
        /// and it is matched against this collection later.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<ISenderReceiver<CommunicationData>> Communicators { get; }
            = [];
        [PrimaryKey]
        public int Id { get; set; }
        [JsonIgnore]
        public ISenderReceiver<CommunicationData> InputToAdd
        {
            get => inputToAdd;
            set
            {
                // Set returns true only when the value actually changes, so the persisted type
                // name is refreshed only on a real selection change, not on every assignment of
                // the same communicator.
                if(Set(ref inputToAdd, value))
                    SyncPersistedState();
            }
        }

        /// <summary>
        /// Gets or sets the assembly-qualified type name of <see cref="InputToAdd"/>.
        /// </summary>
        /// <remarks>
        /// This value is persisted with the settings and used by <see cref="RestorePersistedState"/>
        /// to select the matching communicator again.
        /// </remarks>
        public string InputToAddType { get; set; }
        public string HintText { get; } = "Add a data destination.";

        /// <summary>
        /// The identity under which this station receives routed data from the data-routing hub.
        /// </summary>
        public object RawValue { get; set; }
        
        /// <summary>
        /// Lazily initializes and returns the <see cref="RelayCommand{T}"/> instance 
        /// responsible for removing an <see cref="ISenderReceiver{T}"/> of 
        /// <see cref="CommunicationData"/>.
        /// </summary>
        /// <remarks>
        /// The command invokes <see cref="Remove(ISenderReceiver{CommunicationData})"/> 
        /// when triggered and uses default <see cref="RelayCommand{T}"/> settings for 
        /// command execution.
        /// </remarks>
        [JsonIgnore]
        public RelayCommand<ISenderReceiver<CommunicationData>> RemoveCmd
            => removeCmd ?? (removeCmd = new RelayCommand<ISenderReceiver<CommunicationData>>(communicator => Remove(communicator), false));

        /// <summary>
        /// Adds a communicator to the current output and forwards the input to the data service.
        /// </summary>
        /// <remarks>
        /// This method adds the specified communicator to the <see cref="Communicators"/> collection and, if a data service
        /// is available, forwards the input to it for processing.
        /// </remarks>
        /// <param name="communicator">The communicator to add. Cannot be <see langword="null"/>.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="communicator"/> is <see langword="null"/>.</exception>
        public void Add(ISenderReceiver<CommunicationData> communicator)
        {
            // Checked before touching the collection so a null never enters Communicators or
            // reaches the data service.
            if (communicator == null)
            {
                throw new ArgumentNullException(nameof(communicator));
            }
            Communicators.Add(communicator);
            // The destination is paired with the current InputToAdd, which may be null when no
            // input is selected yet.
            dataService?.Add(communicator, InputToAdd);
        }
        
        /// <summary>
        /// Applies settings from the specified <see cref="DataRoutingVM"/> instance to the current object.  Restores
        /// persisted state after applying the settings.
        /// </summary>
        /// <param name="clone">The <see cref="DataRoutingVM"/> instance containing the settings to apply.  This parameter cannot be
        /// <see langword="null"/>.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="clone"/> is <see langword="null"/>.</exception>
        public void ApplySettings(DataRoutingVM clone)
        {
            if (clone == null)
            {
                throw new ArgumentNullException(nameof(clone));
            }

            // Only the type name is copied; the clone's communicators and selection are not, so
            // the current selection is rebuilt from this instance's own collection.
            InputToAddType = clone.InputToAddType;
            RestorePersistedState();
        }
        public Task ApplySettingsAsync(object clone)
        { 
            // Any other object type is ignored silently rather than throwing, unlike the
            // synchronous overload.
            if (clone is not DataRoutingVM target)
            {
                return Task.CompletedTask;
            }

            InputToAddType = target.InputToAddType;
            RestorePersistedState();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the specified communicator from the system and disconnects it if applicable.
        /// </summary>
        /// <remarks>
        /// If the specified communicator implements <see cref="ICommunicator"/>, it will be disconnected 
        /// before being removed. Additionally, if the specified communicator is the current <see cref="InputToAdd"/> value, 
        /// the <see cref="InputToAdd"/> property will be set to <see langword="null"/>.
        /// </remarks>
        /// <param name="communicator">The communicator to remove. This parameter cannot be <see langword="null"/>.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="communicator"/> is <see langword="null"/>.</exception>
        public void Remove(ISenderReceiver<CommunicationData> communicator)
        {
            if (communicator == null)
            {
                throw new ArgumentNullException(nameof(communicator));
            }

            if (communicator is ICommunicator connectableCommunicator)
            {
                // The returned task is not awaited, so removal continues while the disconnect may
                // still be running.
                connectableCommunicator.DisconnectAsync();
            }
            // Cleared before removal so the selection never points at a communicator that is no
            // longer listed; this also updates InputToAddType through the setter.
            if(InputToAdd == communicator)
                InputToAdd = null;
            Communicators.Remove(communicator);
            dataService?.Remove(communicator);
            // Runs even when InputToAdd did not change, keeping InputToAddType in step after every
            // removal.
            SyncPersistedState();
        }
        
        /// <summary>
        /// Restores <see cref="InputToAdd"/> from the communicator whose assembly-qualified type name
        /// matches <see cref="InputToAddType"/>.
        /// </summary>
        /// <remarks>Nothing is changed while <see cref="Communicators"/> is empty.</remarks>
        public void RestorePersistedState()
        {
            // Returning early keeps a stored type name from being wiped out when settings load
            // before any communicator is present.
            if (Communicators.Count == 0) return;

            // Ordinal match on the assembly-qualified name; if no communicator matches, InputToAdd
            // becomes null and the setter then clears InputToAddType too. With two communicators
            // of the same type the first one wins.
            InputToAdd = Communicators.FirstOrDefault(c => string.Equals(c?.GetType().AssemblyQualifiedName, InputToAddType, StringComparison.Ordinal));

        }

        /// <summary>
        /// Stores the assembly-qualified type name of <see cref="InputToAdd"/> in <see cref="InputToAddType"/>.
        /// </summary>
        public void SyncPersistedState()
        {
            // Null selection stores null, so the next restore selects nothing.
            InputToAddType = InputToAdd?.GetType().AssemblyQualifiedName;
        }
    }
}
