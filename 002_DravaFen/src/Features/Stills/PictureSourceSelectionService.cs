/*
 * Holds the currently chosen still-picture source among several IAsyncPictureTaker implementations
 * and forwards TakePictureAsync to it, so callers see a single taker. The choice follows the
 * active video input. Selecting a Rayfin RTSP input switches to the Rayfin still service, unless
 * the user had toggled to frame grab while on that input. Any other input switches to frame grab.
 * The selected taker's type name is saved as a setting and restored in ApplySettingsAsync.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Shared.Abstractions;
using System.IO;
using System.Text.Json.Serialization;
using System.Windows.Data;
using SymeBex.FenreRia.Services;
using DravaFen.API.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Rayfin;

namespace DravaFen.Features.Stills;

[System.Reflection.Obfuscation(Exclude = true)]
public class PictureSourceSelectionService : ObservableObject, IAsyncPictureTaker, ISetting, IId
{
    private readonly InputMonitorService inputMonitorService;
    private RelayCommand selectCmd;
    private IAsyncPictureTaker selectedPictureTaker;
    /// <summary>
    /// Remembers that frame grab was picked by hand while the Rayfin RTSP input was active, so
    /// returning to that input keeps frame grab. Toggling back to the Rayfin service clears the
    /// flag.
    /// </summary>
    private bool wasRayfinOnFramegrab;
    public event EventHandler<IAsyncPictureTaker> SelectedPictureTakerChanged;
    /// <summary>
    /// Used when loading saved settings. PictureTakers stays null on such an instance, so only
    /// SelectedPictureTakerName carries meaning there.
    /// </summary>
    [JsonConstructor]
    public PictureSourceSelectionService(int id)
    {
        this.Id = id;
    }
    public PictureSourceSelectionService(IEnumerable<IAsyncPictureTaker> pictureTakers, InputMonitorService inputMonitorService, int id)
        : this(id)
    {
        this.PictureTakers = pictureTakers;
        this.inputMonitorService = inputMonitorService;
        // Defaults to the first taker. An empty sequence throws here.
        this.SelectedPictureTaker = this.PictureTakers.First();
        inputMonitorService.SelectedInputTypeChanged += this.InputMonitorService_SelectedInputChanged;
    }
    [SoldeNia.WPF.Infrastructure.Settings.PrimaryKey]
    public int Id { get; set; }
    [JsonIgnore]
    public IEnumerable<IAsyncPictureTaker> PictureTakers { get; }
    [JsonIgnore]
    public RelayCommand SelectCmd => this.selectCmd ?? (this.selectCmd = new RelayCommand(() =>
    {
        // Toggles between the Rayfin still service and the first taker that is not the Rayfin
        // service. Either First throws if no matching taker exists.
        this.SelectedPictureTaker = this.SelectedPictureTaker switch
        {
            RayfinStillService => this.PictureTakers.First(p => p is not RayfinStillService),
            _ => this.PictureTakers.First(p => p is RayfinStillService),
        };

        if (this.inputMonitorService.SelectedInput is Rayfin.RayfinRTSPInputVM)
            this.wasRayfinOnFramegrab = this.SelectedPictureTaker is Services.FrameGrabService;
    }, false));
    [JsonIgnore]
    public IAsyncPictureTaker SelectedPictureTaker
    {
        get => this.selectedPictureTaker;
        set
        {
            if (!this.Set(ref this.selectedPictureTaker, value)) return;
            // Stores the runtime type name, which ApplySettingsAsync matches by Name. Setting null
            // throws here because GetType is called on the new value.
            this.SelectedPictureTakerName = this.selectedPictureTaker.GetType().Name;
            this.SelectedPictureTakerChanged?.Invoke(this, value);
        }
    }
    public string SelectedPictureTakerName { get; set; }
    public Task ApplySettingsAsync(object clone)
    {
        var settings = (PictureSourceSelectionService)clone;
        // A null name keeps the current selection. A name that matches no taker throws from First.
        if (settings.SelectedPictureTakerName is not null)
            this.SelectedPictureTaker = this.PictureTakers.First(p => p.GetType().Name == settings.SelectedPictureTakerName);
        return Task.CompletedTask;
    }
    public Task<(Stream, bool)> TakePictureAsync() => this.SelectedPictureTaker.TakePictureAsync();
    private void InputMonitorService_SelectedInputChanged(object sender, IPreviewInputVM e)
    {
        if (e is Rayfin.RayfinRTSPInputVM && !this.wasRayfinOnFramegrab)
        {
            this.SelectedPictureTaker = this.PictureTakers.First(p => p is RayfinStillService);
            return;
        }
        this.SelectedPictureTaker = this.PictureTakers.First(p => p is Services.FrameGrabService);
    }
}

public class PictureTakerToBoolConverter : IValueConverter
{
    /// <summary>
    /// True for either Rayfin still service and false for anything else, including null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is RayfinStillService or RayfinInternalStillService;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
