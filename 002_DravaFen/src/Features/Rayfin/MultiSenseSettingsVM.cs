/*
 * Reflects and drives a laser accessory through REST calls, keeping two bound flags, IsInverted
 * and LaserIsOn, in step with the device. The commands send GET requests through the shared
 * RestHelper and then update the flags. ApplyStateAsync fills the same flags from a camera state
 * snapshot when an auxiliary input reports this accessory. Every public property is marked
 * JsonIgnore, so System.Text.Json writes none of them out.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.WPF.Shared.Dispatch;
using Swan;
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin;

public class MultiSenseSettingsVM : ObservableObject
{
    #region Constructors

    public MultiSenseSettingsVM( RestHelper restHelper, IDispatcher dispatcher )
    {
        this.dispatcher = dispatcher;
        this.restHelper = restHelper;
    }

    #endregion

    #region Properties

    [JsonIgnore]
    public bool IsInverted
    {
        get => isInverted;
        set => Set(ref isInverted, value);
    }

    [JsonIgnore]
    public bool LaserIsOn
    {
        get => laserIsOn;
        set => Set(ref laserIsOn, value);
    }

    /// <summary>
    /// Swan's ToBoolean turns the string parameter into a bool. The same value goes into the
    /// request path and, once the request completes, into IsInverted.
    /// </summary>
    [JsonIgnore]
    public RelayCommand<string> MantaRayInvertCmd => mantaRayInvertCmd ?? (mantaRayInvertCmd = new RelayCommand<string>(async e =>
           {
               await restHelper.RestGetAsync($"/multisense/invert/{e.ToBoolean()}");
               IsInverted = e.ToBoolean();
           }));

    [JsonIgnore]
    public RelayCommand<bool> ToggleLaserCmd => toggleLaserCmd ?? (toggleLaserCmd = new RelayCommand<bool>(async e =>
       {
           // When inverted, the command parameter is ignored: the request asks for the opposite of
           // the current LaserIsOn, and after one second the flag is flipped without asking the
           // device. Otherwise the requested state is sent, and after one second the device's own
           // answer from /multisense/ison sets the flag through the dispatcher.
           if( IsInverted )
           {
               await restHelper.RestGetAsync($"/multisense/{( LaserIsOn ? "off" : "on" )}");
               await Task.Delay(1000);
               dispatcher.Invoke(() => LaserIsOn = !LaserIsOn);
           }
           else
           {
               await restHelper.RestGetAsync($"/multisense/{( e ? "on" : "off" )}");
               await Task.Delay(1000);
               var result = await restHelper.RestGetAsync<bool>($"/multisense/ison");
               dispatcher.Invoke(() => LaserIsOn = result);
           }
       }));

    [JsonIgnore]
    public RelayCommand ZeroCmd => zeroCmd ?? (zeroCmd = new RelayCommand(async () =>
           {
               await restHelper.RestGetAsync($"/multisense/zero");
           }));

    #endregion

    #region Methods

    public async Task ApplyStateAsync( RayfinState state )
    {
        state.TryGetValue<string>("auxinput.AuxDevice0", out var c0); state.TryGetValue<string>("auxinput.AuxDevice1", out var c1);
        // && binds tighter than ||, so the test passes when either aux device name contains
        // "multisense" in any letter case; null or empty names are skipped.
        if( !string.IsNullOrEmpty(c0) && c0.ToLower().Contains("multisense") || 
            !string.IsNullOrEmpty(c1) && c1.ToLower().Contains("multisense")  )
        {
            // The out values are applied whether or not each lookup succeeded.
            state.TryGetValue<bool>("multisense.IsOn", out var o);
            state.TryGetValue<bool>("multisense.IsInverted", out var v);
            LaserIsOn = o;
            IsInverted = v;
        }
    }

    #endregion

    #region Fields

    private readonly IDispatcher dispatcher;
    private readonly RestHelper restHelper;
    private bool isInverted;
    private bool laserIsOn;
    private RelayCommand<string>? mantaRayInvertCmd;
    private RelayCommand<bool>? toggleLaserCmd;
    private RelayCommand? zeroCmd;

    #endregion
}
