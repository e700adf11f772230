/*
 * Holds the edge output settings and passes them to an EdgeOutputService. Each setter stores its
 * value and, when a service is present, forwards it. The service's AddressChanged and
 * IsStreamingChanged events come back through the dispatcher into Address and IsStreaming. The
 * JSON constructor sets only Id and leaves every service null, which is why the setters and list
 * properties check for null. ApplySettingsAsync copies a deserialized clone through the setters,
 * then reselects the streamer whose type name was saved.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json.Serialization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Size = System.Drawing.Size;

namespace DravaFen.Features.Edge
{
    [Obfuscation(Exclude = true)]
    public class EdgeOutputVM : ObservableObject, ISetting, IId
    {
        private readonly IDialogService dialogService;
        private readonly IDispatcher dispatcher;
        private readonly EdgeOutputService edgeOutput;
        private string address;
        /// <summary>
        /// These are the defaults until settings are applied. A deserialized instance keeps them
        /// when its JSON lacks these fields.
        /// </summary>
        private int audioBitrate = 64;
        private int bitrate = 1024;
        private string encoder = "vp9";
        private RelayCommand copyUrlCmd;
        private double framerate;
        /// <summary>
        /// This is nullable, so bindings can show a third state besides true and false; it starts
        /// as false.
        /// </summary>
        private bool? isStreaming = false;
        private bool isAudioEnabled = false;
        private Size resolution = new Size();
        private IOutputStreamer selectedStreamer;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        /// <summary>
        /// System.Text.Json uses this constructor when loading settings. The result has no service,
        /// streamers or dialogs, so it only carries values for ApplySettingsAsync.
        /// </summary>
        [JsonConstructor]
        public EdgeOutputVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public EdgeOutputVM(IEnumerable<IOutputStreamer> streamers,
            EdgeOutputService edgeOutput,
            IDialogService dialogService,
            IDispatcher dispatcher,
            int id)
            : this(id)
        {
            this.edgeOutput = edgeOutput ?? throw new ArgumentNullException(nameof(edgeOutput));
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            Streamers.AddRange(streamers ?? throw new ArgumentNullException(nameof(streamers)));
            // This assigns the field, not the property, so no setter side effects run.
            // SyncPersistedState below then records this streamer's type name; the field is null
            // if no streamers were given.
            selectedStreamer = Streamers.FirstOrDefault();

            SyncPersistedState();

            // Service events are marshalled through the dispatcher so the bound properties change
            // on its thread.
            this.edgeOutput.AddressChanged += (_, _) => this.dispatcher.Invoke(() => Address = this.edgeOutput.Address);
            this.edgeOutput.IsStreamingChanged += (_, e) => this.dispatcher.Invoke(() => IsStreaming = e);
        }

        public string Address
        {
            get => address;
            private set => Set(ref address, value);
        }

        public int AudioBitrate
        {
            get => audioBitrate;
            set
            {
                // Set returns false for an unchanged value, so the service only hears about real
                // changes. The null check covers the JSON-created instance, which has no service;
                // the setters below follow the same pattern.
                if (!Set(ref audioBitrate, value)) return;
                if (edgeOutput == null) return;
                edgeOutput.AudioBitrate = value;
            }
        }

        public int BitRate
        {
            get => bitrate;
            set
            {
                if (!Set(ref bitrate, value)) return;
                if (edgeOutput == null) return;
                edgeOutput.BitRate = value;
            }
        }

        [JsonIgnore]
        public IEnumerable<int> BitRates => edgeOutput?.BitRates ?? Enumerable.Empty<int>();

        [JsonIgnore]
        public RelayCommand CopyUrlCmd => copyUrlCmd ??= new RelayCommand(() =>
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Address))
                {
                    System.Windows.Clipboard.SetDataObject(Address);
                }
            }
            catch
            {
                // ignore clipboard errors
            }
        });

        [JsonIgnore]
        public EdgeOutputService EdgeOutput => edgeOutput;

        public string Encoder
        {
            get => encoder;
            set
            {
                if (!Set(ref encoder, value)) return;
                if (edgeOutput == null) return;
                edgeOutput.Encoder = value;
            }
        }

        [JsonIgnore]
        public IEnumerable<string> Encoders => edgeOutput?.Encoders ?? Enumerable.Empty<string>();

        public double FrameRate
        {
            get => framerate;
            set
            {
                if (!Set(ref framerate, value)) return;
                if (edgeOutput == null) return;
                edgeOutput.FrameRate = value;
            }
        }

        [JsonIgnore]
        public IEnumerable<double> FrameRates => edgeOutput?.FrameRates ?? Enumerable.Empty<double>();

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsAudioEnabled
        {
            get => isAudioEnabled;
            set
            {
                if (!Set(ref isAudioEnabled, value)) return;
                if (edgeOutput == null) return;
                edgeOutput.IsAudioEnabled = value;
            }
        }

        public bool? IsStreaming
        {
            get => isStreaming;
            private set => Set(ref isStreaming, value);
        }

        [JsonConverter(typeof(SizeJsonConverter))]
        public Size Resolution
        {
            get => resolution;
            set => Set(ref resolution, value);
        }

        [JsonIgnore]
        public virtual IEnumerable<Size> Resolutions { get; } = new Size[]
        {
            new Size(0, 0),
            new Size(1920, 1080),
            new Size(1280, 720),
            new Size(720, 480),
            new Size(320, 240)
        };

        [JsonIgnore] public IPreviewInput SelectedInput => edgeOutput?.SelectedInput;

        [JsonIgnore]
        public IOutputStreamer SelectedStreamer
        {
            get => selectedStreamer;
            set
            {
                // Only on a real change is the stored type name refreshed and StartCmd told to
                // re-query whether it can run.
                if (Set(ref selectedStreamer, value))
                {
                    SyncPersistedState();
                    StartCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// This holds the assembly-qualified type name of the chosen streamer. It is what gets
        /// saved, because SelectedStreamer itself is JsonIgnore.
        /// </summary>
        public string SelectedStreamerType { get; set; }

        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ??= new RelayCommand(async () =>
        {
            try
            {
                // Without a service or a selected streamer nothing happens, and errors from
                // StartAsync appear in a dialog instead of escaping the async command.
                if (edgeOutput != null && SelectedStreamer != null)
                {
                    await edgeOutput.StartAsync(SelectedStreamer);
                }
            }
            catch (Exception ex)
            {
                dialogService?.Show(ex.Message, "Error", MessageBoxButton.OK);
            }
        });

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ??= new RelayCommand(async () =>
        {
            if (edgeOutput != null) await edgeOutput.StopAsync();
        });

        [JsonIgnore] public ObservableCollection<IOutputStreamer> Streamers { get; } = new ObservableCollection<IOutputStreamer>();

        /// <summary>
        /// Anything other than an EdgeOutputVM is ignored. Values go through the public setters so
        /// each reaches the service. SelectedStreamerType must be copied before
        /// RestorePersistedState, which reads it.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            if (!(clone is EdgeOutputVM other)) return Task.CompletedTask;

            BitRate = other.BitRate;
            Encoder = other.Encoder;
            Resolution = other.Resolution;
            FrameRate = other.FrameRate;
            IsAudioEnabled = other.IsAudioEnabled;
            AudioBitrate = other.AudioBitrate;
            SelectedStreamerType = other.SelectedStreamerType;

            RestorePersistedState();
            return Task.CompletedTask;
        }

        /// <summary>
        /// This picks the streamer whose assembly-qualified type name ordinally equals
        /// SelectedStreamerType, or else the first one. The setter then rewrites the saved name to
        /// the chosen type. If the chosen streamer is already selected, the setter sees no change
        /// and the saved name stays as it was, even if it matched nothing.
        /// </summary>
        public void RestorePersistedState()
        {
            if (Streamers.Count == 0)
            {
                SelectedStreamer = null;
                return;
            }

            var match = Streamers.FirstOrDefault(s =>
                string.Equals(s?.GetType().AssemblyQualifiedName, SelectedStreamerType, StringComparison.Ordinal));

            SelectedStreamer = match ?? Streamers.FirstOrDefault();
        }

        public void SyncPersistedState()
        {
            SelectedStreamerType = SelectedStreamer?.GetType().AssemblyQualifiedName;
        }
    }
}
