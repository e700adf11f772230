/*
 * Holds the discovered edge sources, lets the user pick a source and one of its channels, and
 * plays that channel through the IStreamInput whose transmission type matches the channel. Picking
 * a source selects its first channel, and that sets SelectedChannelIndex, which is the value saved
 * in settings. StartAsync builds an https URL for WebRTC channels or an srt URL for any other
 * type, then reports progress through the tri-state IsStarted: null while starting or stopping,
 * true after a successful start, false otherwise. Gain changes are passed to the running input,
 * and Summary is rebuilt after every other property change.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Standard.Enum;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;

namespace DravaFen.Features.Edge;

[System.Reflection.Obfuscation(Exclude = true)]
public class EdgeInputVM : ObservableObject, IPreviewInputVM, ISetting, IId
{
  /// <summary>
  /// GainChanged is subscribed in the constructor, and the device name and gain are applied to the
  /// input at each start.
  /// </summary>
  private readonly IReadOnlyAudioInputState audioInputState;

  private readonly IDialogService dialog;
  /// <summary>
  /// StartAsync takes the first entry whose TransmissionType fits the address scheme; First throws
  /// if there is no such entry.
  /// </summary>
  private readonly IStreamInput[] inputs;
  private readonly ObservableCollection<EdgeSource> sourceRepo = [];
  private string address;
  private RelayCommand copyUrlCmd;
  private bool? isStarted = false;
  private RelayCommand refreshCmd;
  private EdgeChannel selectedChannel;
  private int selectedChannelIndex;
  /// <summary>
  /// Assigned only in StartAsync, so before the first start StopAsync returns early and Summary
  /// shows an empty address.
  /// </summary>
  private IStreamInput selectedInput;
  private EdgeSource selectedSource;
  private RelayCommand startCmd;
  private RelayCommand stopCmd;
  private string summary;

  /// <summary>
  /// Only Id is set here: inputs, dialog and audio state stay null and no events are subscribed.
  /// </summary>
  [System.Text.Json.Serialization.JsonConstructor]
  public EdgeInputVM(int id)
  {
    Id = id;
  }

  [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
  public EdgeInputVM(
    int id,
    IStreamInput[] inputs,
    IEnumerable<EdgeSource> sourceRepo,
    IDialogService dialog,
    IReadOnlyAudioInputState audioInputState
  )
    : this(id)
  {
    if (inputs == null)
    {
      throw new ArgumentNullException("input cannot be null");
    }

    this.inputs = inputs;
    // Sources are copied in before CollectionChanged is subscribed, so the initial fill does not
    // run the reselection handler.
    this.sourceRepo.AddRange(sourceRepo);
    this.dialog = dialog;
    this.audioInputState = audioInputState;
    audioInputState.GainChanged += AudioInputState_GainChanged;
    // Icon is null if the resource is missing or is not a PathGeometry.
    Icon = System.Windows.Application.Current.TryFindResource("Edge") as PathGeometry;
    // Every property change rebuilds Summary; UpdateSummary skips Summary's own change so this
    // does not recurse.
    PropertyChanged += (_, e) => UpdateSummary(e);
    this.sourceRepo.CollectionChanged += SourceRepo_CollectionChanged;
  }

  private void AudioInputState_GainChanged(object sender, int e)
  {
    // Gain is passed on only when IsStarted is exactly true, so nothing reaches the input while a
    // start is in progress (null).
    if (isStarted == true && audioInputState.IsInitialized)
    {
      selectedInput.SetAudioGain(e);
    }
  }

  public event EventHandler<bool?> IsStartedChanged;

  public string Address
  {
    get => address;
    set => Set(nameof(Address), ref address, value);
  }

  [System.Text.Json.Serialization.JsonIgnore]
  public RelayCommand CopyUrlCmd =>
    copyUrlCmd ??= new RelayCommand(() =>
    {
      try
      {
        System.Windows.Clipboard.SetDataObject(Address);
      }
      catch (Exception)
      {
      }
    });

  [System.Text.Json.Serialization.JsonIgnore]
  public PathGeometry Icon { get; }

  [SoldeNia.WPF.Infrastructure.Settings.PrimaryKey]
  public int Id { get; set; }

  [System.Text.Json.Serialization.JsonIgnore]
  public string InputType => ToString();

  public bool? IsStarted
  {
    get => isStarted;
    set
    {
      // IsStartedChanged fires only when Set reports a real change, so assigning the same value
      // twice notifies once.
      if (Set(nameof(IsStarted), ref isStarted, value))
      {
        IsStartedChanged?.Invoke(this, value);
      }
    }
  }

  [System.Text.Json.Serialization.JsonIgnore]
  public RelayCommand RefreshCmd =>
    refreshCmd ??= new RelayCommand(async () =>
    {
      await Task.Delay(500);
      StartCmd.RaiseCanExecuteChanged();
    });

  [System.Text.Json.Serialization.JsonIgnore]
  public EdgeChannel SelectedChannel
  {
    get => selectedChannel;
    set
    {
      if (!Set(nameof(SelectedChannel), ref selectedChannel, value))
      {
        return;
      }

      // Setting the channel to null leaves SelectedChannelIndex at its last value.
      if (value == null)
      {
        return;
      }

      SelectedChannelIndex = value.Index;
    }
  }

  public int SelectedChannelIndex
  {
    get => selectedChannelIndex;
    set => Set(nameof(SelectedChannelIndex), ref selectedChannelIndex, value);
  }

  public EdgeSource SelectedSource
  {
    get => selectedSource;
    set
    {
      if (!Set(nameof(SelectedSource), ref selectedSource, value))
      {
        return;
      }

      // A null source, or one without channels, clears SelectedChannel.
      SelectedChannel = value?.Channels?.FirstOrDefault();
    }
  }

  [System.Text.Json.Serialization.JsonIgnore]
  public RelayCommand StartCmd =>
    startCmd ??= new RelayCommand(
      async () => { await StartAsync(); },
      () => SelectedChannel?.IsStreaming ?? false
    );

  [System.Text.Json.Serialization.JsonIgnore]
  public RelayCommand StopCmd =>
    stopCmd ??= new RelayCommand(async () => { await StopAsync(); });

  public string Summary
  {
    get => summary;
    private set => Set(nameof(Summary), ref summary, value);
  }

  /// <summary>
  /// Returns at once unless the clone was started; the restore itself runs in the background and is
  /// not awaited. After the delay the source is matched by ConnectionId against this view model's
  /// sources and the channel by the saved index, then the stream starts.
  /// </summary>
  public async Task ApplySettingsAsync(object clone)
  {
    var edge = clone as EdgeInputVM;

    if (edge.IsStarted != true)
    {
      return;
    }

    _ = Task.Run(async () =>
    {
      // wait 5 seconds for discovery
      await Task.Delay(TimeSpan.FromSeconds(5));

      if (edge.SelectedSource == null)
      {
        return;
      }

      if (!sourceRepo.Any(s => s.Identity.ConnectionId == edge.SelectedSource.Identity.ConnectionId))
      {
        return;
      }

      // The instance from this object's own collection is selected, so the channel lookup below
      // runs on its Channels.
      SelectedSource = sourceRepo.First(s => s.Identity.ConnectionId == edge.SelectedSource.Identity.ConnectionId);
      SelectedChannel = GetSelectedChannel(edge.SelectedChannelIndex);
      await StartAsync();
    });
  }

  public async Task StartAsync()
  {
    var address = SelectedChannel.Type == "WebRTC"
      ? $"https://{SelectedChannel.Address}:{SelectedChannel.Port}/{SelectedChannel.Room}/{SelectedChannel.Key}"
      : $"srt://{SelectedChannel.Address}:{SelectedChannel.Port}?streamid=output/live/{SelectedChannel.Key}";

    await StartAsync(address);
  }

  public async Task StartAsync(string address)
  {
    IsStarted = null;

    selectedInput = inputs.First(s => s.TransmissionType == (address.StartsWith("srt://") ? TransmissionTypes.Direct : TransmissionTypes.WebRTC));
    // The resolution comes from SelectedChannel even when an address is passed in, so a channel
    // must be selected.
    selectedInput.LockResolution(SelectedChannel.InputReslution);
    if (audioInputState.IsInitialized)
    {
      selectedInput.SetAudioDevice(audioInputState.DeviceName, audioInputState.Gain);
    }

    try
    {
      // With ConfigureAwait(false) the lines after this await may run off the UI thread.
      await selectedInput.StartAsync(address).ConfigureAwait(false);
    }
    catch
    {
      dialog.Show(
        $"We were unable to connect to the stream at: {address}. Please check your connection and try again.",
        "Northwind",
        System.Windows.MessageBoxButton.OK
      );
      IsStarted = false;
      return;
    }

    // Address is stored only after a successful start.
    Address = address;
    IsStarted = true;
  }

  public async Task StopAsync()
  {
    if (selectedInput == null)
    {
      return;
    }

    // If the input's StopAsync throws, the exception propagates and IsStarted stays null.
    IsStarted = null;

    await selectedInput.StopAsync().ConfigureAwait(false);

    IsStarted = false;
  }

  /// <summary>
  /// Also supplies InputType.
  /// </summary>
  public override string ToString() => "SecureEdge";

  /// <summary>
  /// Returns the current source's channel with the given Index, or null when there is no source or
  /// no such channel.
  /// </summary>
  private EdgeChannel GetSelectedChannel(int index)
  {
    if (SelectedSource == null)
    {
      return null;
    }

    if (!SelectedSource.Channels.Any(c => c.Index == index))
    {
      return null;
    }

    return SelectedSource.Channels.First(c => c.Index == index);
  }

  private void UpdateSummary(PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(Summary))
    {
      return;
    }

    // Example: "Address: …\nResolution: …\nChannel: PC1 - Main"; missing parts become empty text.
    var text = "Address: " + selectedInput?.GetAddress();
    text += $"\nResolution: {SelectedChannel?.InputReslution}";
    text += "\nChannel: " + SelectedSource?.Identity?.ComputerName + " - " + SelectedChannel?.Name;
    Summary = text;
  }

  /// <summary>
  /// Selects the first source when none is selected; when the selected object left the collection,
  /// an item with the same Identity replaces it, or null if none.
  /// </summary>
  private void SourceRepo_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
  {
    if (SelectedSource == null)
    {
      SelectedSource = sourceRepo.FirstOrDefault();
    }

    if (!sourceRepo.Contains(SelectedSource))
    {
      SelectedSource = sourceRepo.FirstOrDefault(s => s.Identity == SelectedSource.Identity);
    }
  }
}
