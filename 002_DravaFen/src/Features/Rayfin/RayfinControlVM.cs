/*
 * Holds the WPF-bound control state for one networked camera and turns user commands into REST
 * calls through RestHelper. Each command property lazily creates a RelayCommand whose action calls
 * a private async method. That method sends a GET path, and the value the camera returns (focus,
 * zoom, ISO, shutter, exposure) is written back into the bound property through the dispatcher.
 * Property setters re-query the step commands so their range guards follow the new value. Bulk
 * state arrives through ApplyStateAsync or partial-state POSTs, both reading a RayfinState keyed
 * by "section.Field" names, and a PropertyChanged handler pushes mono, image-format and
 * JPEG-quality changes back to the camera.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Rayfin;

/// <summary>
/// Among the public properties, only Id, Nickname and ResetCameraOnFailure lack JsonIgnore, so
/// those are the values System.Text.Json writes and reads. Everything else is live camera state
/// rebuilt from the device.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true)]
public class RayfinControlVM : ObservableObject, ISetting, IId
{
    private readonly IDialogService dialogService;
    private readonly IDispatcher dispatcher;
    private RelayCommand<int> afModeCmd;
    private RelayCommand exposureDownCmd;
    private int exposureStops;
    private RelayCommand exposureStopsDownCmd;
    private RelayCommand exposureStopsUpCmd;
    private RelayCommand exposureUpCmd;
    private float exposureValue;
    /// <summary>
    /// The far end that AFLimitAsync sends. Only the FarLimit setter changes it here, so 511 goes
    /// out unless a binding supplies another value.
    /// </summary>
    private int farLimit = 511;
    private RelayCommand focusFarCmd;
    private RelayCommand focusFarFasterCmd;
    private string focusLimit;
    private RelayCommand focusNearCmd;
    private RelayCommand focusNearFasterCmd;
    private float focusValue;
    /// <summary>
    /// Region autofocus starts enabled, so SetAFRegionAsync acts on clicks whenever the camera is
    /// in auto focus.
    /// </summary>
    private bool isAFRegionEnabled = true;
    private bool isBusy;
    private bool isFocusBusy;
    private bool isFocusing;
    private bool isJpeg = true;
    private bool isLiveTransfer = true;
    private bool isManualExposure;
    private bool isManualFocus;
    private bool isMonoEnabled;
    private int iso;
    private RelayCommand isoDownCmd;
    private RelayCommand isoUpCmd;
    /// <summary>
    /// Starting quality until ApplyStateAsync replaces it with the camera's still.JPEGQuality
    /// entry.
    /// </summary>
    private int jpegQuality = 90;
    private bool isScriptRunning;
    private bool isShutterLocked;
    private string lensType;
    private float maxFocus;
    private float maxZoom;
    private int nearLimit;
    private string nickname;
    private RelayCommand reinitializeCameraCmd;
    private bool resetCameraOnFailure = true;
    private RelayCommand resetShutterLimitCmd;
    private RelayCommand restartCameraCmd;
    /// <summary>
    /// Every request goes through this helper. Only the PreferredConstructor assigns it, so
    /// commands need an instance built that way.
    /// </summary>
    private RestHelper restHelper;
    private RelayCommand<bool> setExposureCmd;
    private RelayCommand<int> setExposureValueCmd;
    private RelayCommand<bool> setFocusCmd;
    private RelayCommand<bool> setJpegImageFormatCmd;
    private RelayCommand<int> setJpegQualityCmd;
    private RelayCommand setNicknameCmd;
    private RelayCommand setShutterLimitCmd;
    private RelayCommand shutterDownCmd;
    private long shutterLimit;
    private RelayCommand shutterLimitDownCmd;
    private RelayCommand shutterLimitUpCmd;
    private long shutterSpeed;
    private RelayCommand shutterUpCmd;
    private RelayCommand toggleShutterCmd;
    private RelayCommand zoomInCmd;
    private RelayCommand zoomOutCmd;
    private int zoomValue;

    public event EventHandler<bool> ImageFormatChanged;

    /// <summary>
    /// Labels offered for the focus-limit choice. It is filled only by the PreferredConstructor, so
    /// a deserialized instance has an empty list.
    /// </summary>
    [JsonIgnore]
    public List<string> FocusRange { get; } = new();

    /// <summary>
    /// Used when saved settings are deserialized. It sets only Id, leaves the dispatcher, dialog
    /// service and REST helper unassigned, and attaches no PropertyChanged handler.
    /// </summary>
    [JsonConstructor]
    public RayfinControlVM(int id)
    {
        Id = id;
    }

    /// <summary>
    /// SimpleIoc resolves this constructor. FocusRange is filled before FocusLimit is set, so
    /// FirstOrDefault yields "Full Range" rather than null.
    /// </summary>
    [PreferredConstructor]
    public RayfinControlVM(IDispatcher dispatcher, IDialogService dialogService, RestHelper restHelper, int id) : this(id)
    {
        this.dispatcher = dispatcher;
        this.dialogService = dialogService;
        this.restHelper = restHelper;
        FocusRange.Add("Full Range");
        FocusRange.Add("Near End");
        FocusRange.Add("Far End");
        FocusLimit = FocusRange.FirstOrDefault();
        // MvvmLight's Set raises PropertyChanged only when a value differs. A state refresh that
        // changes IsMonoEnabled, IsJpeg or JPEGQuality therefore also sends that value back to the
        // camera. For example, mono turning on sends /still/ismonoenabled/True, because bool
        // formats as "True".
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsMonoEnabled))
            {
                restHelper.RestGetAsync($"/still/ismonoenabled/{IsMonoEnabled}");
            }
            if (e.PropertyName == nameof(IsJpeg))
            {
                // Only two paths exist: true selects jpeg and false selects raw.
                if (IsJpeg)
                {
                    restHelper.RestGetAsync($"/still/imageformat/jpeg");
                }
                else
                {
                    restHelper.RestGetAsync($"/still/imageformat/raw");
                }
            }
            if (e.PropertyName == nameof(JPEGQuality))
            {
                try
                {
                    restHelper.RestGetAsync($"/still/jpegquality/{JPEGQuality}");
                }
                catch { }
            }
        };
    }

    #region commands

    /// <summary>
    /// The command parameter becomes the near limit, while the far limit stays whatever FarLimit
    /// holds. With parameter 200 and the default far limit, the request is
    /// /lens/focus/limit/511/200, followed by a capture restart and an exposure settings reload.
    /// </summary>
    [JsonIgnore]
    public RelayCommand<int> AFModeCmd => afModeCmd ?? (afModeCmd = new RelayCommand<int>(async near =>
    {
        NearLimit = near;
        await AFLimitAsync();
    }));

    /// <summary>
    /// Enabled while the exposure value is above -12. The ExposureValue setter re-queries this
    /// guard and the +12 guard of ExposureUpCmd.
    /// </summary>
    [JsonIgnore]
    public RelayCommand ExposureDownCmd => exposureDownCmd ?? (exposureDownCmd = new RelayCommand(async () =>
    {
        await ExposureDownAsync();
    }, () => exposureValue > -12));

    [JsonIgnore]
    public int ExposureStops
    {
        get => exposureStops;

        set
        {
            // Set returns false for an unchanged value, so both stops commands are re-queried only
            // on a real change.
            if (Set(ref exposureStops, value))
            {
                ExposureStopsDownCmd.RaiseCanExecuteChanged();
                ExposureStopsUpCmd.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// This guard and the Up guard keep strobe compensation within 0 to 15. Both commands store the
    /// camera's returned count rather than a local step.
    /// </summary>
    [JsonIgnore]
    public RelayCommand ExposureStopsDownCmd => exposureStopsDownCmd ?? (exposureStopsDownCmd = new RelayCommand(async () =>
    {
        await ExposureStopsDownAsync();
    }, () => exposureStops > 0));

    [JsonIgnore]
    public RelayCommand ExposureStopsUpCmd => exposureStopsUpCmd ?? (exposureStopsUpCmd = new RelayCommand(async () =>
    {
        await ExposureStopsUpAsync();
    }, () => exposureStops < 15));

    [JsonIgnore]
    public RelayCommand ExposureUpCmd => exposureUpCmd ?? (exposureUpCmd = new RelayCommand(async () =>
    {
        await ExposureUpAsync();
    }, () => exposureValue < 12));

    [JsonIgnore]
    public float ExposureValue
    {
        get => exposureValue;
        set
        {
            if (Set(ref exposureValue, value))
            {
                ExposureUpCmd.RaiseCanExecuteChanged();
                ExposureDownCmd.RaiseCanExecuteChanged();
            }
        }
    }

    [JsonIgnore]
    public int FarLimit
    {
        get => farLimit;
        set => Set(ref farLimit, value);
    }

    /// <summary>
    /// Far moves lower the focus value (the faster variant subtracts 0.5). Far steps are therefore
    /// disabled once focus reaches 0.1, the same floor SetFocusValueAsync clamps to.
    /// </summary>
    [JsonIgnore]
    public RelayCommand FocusFarCmd => focusFarCmd ?? (focusFarCmd = new RelayCommand(async () =>
    {
        await FocusFarAsync();
    }, () => focusValue > 0.1f));

    [JsonIgnore]
    public RelayCommand FocusFarFasterCmd => focusFarFasterCmd ?? (focusFarFasterCmd = new RelayCommand(async () =>
    {
        await FocusFarFasterAsync();
    }, () => focusValue > 0.1f));

    [JsonIgnore]
    public string FocusLimit
    {
        get => focusLimit;
        set => Set(nameof(FocusLimit), ref focusLimit, value);
    }

    /// <summary>
    /// Near steps stop at MaxFocus. While MaxFocus is still 0 before the initial state load,
    /// focusValue &lt; maxFocus fails for any non-negative focus, so near moves stay disabled.
    /// </summary>
    [JsonIgnore]
    public RelayCommand FocusNearCmd => focusNearCmd ?? (focusNearCmd = new RelayCommand(async () =>
    {
        await FocusNearAsync();
    }, () => focusValue < maxFocus));

    [JsonIgnore]
    public RelayCommand FocusNearFasterCmd => focusNearFasterCmd ?? (focusNearFasterCmd = new RelayCommand(async () =>
    {
        await FocusNearFasterAsync();
    }, () => focusValue < maxFocus));

    [JsonIgnore]
    public float FocusValue
    {
        get => focusValue;
        set
        {
            // All four focus step commands share the same two bounds, so each is re-queried on
            // every focus change.
            if (Set(ref focusValue, value))
            {
                FocusNearCmd.RaiseCanExecuteChanged();
                FocusFarCmd.RaiseCanExecuteChanged();
                FocusNearFasterCmd.RaiseCanExecuteChanged();
                FocusFarFasterCmd.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Key for persisted settings, and the only value the JSON constructor sets.
    /// </summary>
    [PrimaryKey]
    public int Id { get; set; }

    [JsonIgnore]
    public bool IsAFRegionEnabled
    {
        get => isAFRegionEnabled;
        set => Set(ref isAFRegionEnabled, value);
    }

    [JsonIgnore]
    public bool IsBusy
    {
        // Only the zoom steps set this, and they set it true only when the lens type is "FCB".
        // Other lenses leave it false.
        get => isBusy; private set => Set(ref isBusy, value);
    }

    [JsonIgnore]
    public bool IsFocusBusy
    {
        // True for the length of a focus request only when the lens type is "FCB". Every focus
        // step resets it to false once the reply is applied.
        get => isFocusBusy; private set => Set(ref isFocusBusy, value);
    }

    [JsonIgnore]
    public bool IsFocusing
    {
        get => isFocusing;
        // IsFocusingAsync writes this as the negation of the camera's focus-lock flag.
        set => Set(ref isFocusing, value);
    }

    [JsonIgnore]
    public bool IsJpeg
    {
        get => isJpeg;
        set
        {
            if (Set(ref isJpeg, value))
            {
                ImageFormatChanged?.Invoke(this, value);
            }

        }
    }

    [JsonIgnore]
    public bool IsLiveTransfer
    {
        get => isLiveTransfer;
        set => Set(ref isLiveTransfer, value);
    }

    [JsonIgnore]
    public bool IsManualExposure
    {
        get => isManualExposure;
        set => Set(ref isManualExposure, value);
    }

    [JsonIgnore]
    public bool IsManualFocus
    {
        get => isManualFocus;
        set => Set(ref isManualFocus, value);
    }

    [JsonIgnore]
    public bool IsMonoEnabled
    {
        get => isMonoEnabled;
        set => Set(ref isMonoEnabled, value);
    }

    [JsonIgnore]
    public int ISO
    {
        get => iso;
        set
        {
            if (Set(ref iso, value))
            {
                ISODownCmd.RaiseCanExecuteChanged();
                ISOUpCmd.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// ISO steps are guarded to the range 50 to 3200. The camera chooses the actual next ISO, and
    /// its reply replaces ISO.
    /// </summary>
    [JsonIgnore]
    public RelayCommand ISODownCmd => isoDownCmd ?? (isoDownCmd = new RelayCommand(async () =>
    {
        await ISODownAsync();
    }, () => iso > 50));

    [JsonIgnore]
    public RelayCommand ISOUpCmd => isoUpCmd ?? (isoUpCmd = new RelayCommand(async () =>
    {
        await ISOUpAsync();
    }, () => iso < 3200));

    [JsonIgnore]
    public bool IsScriptRunning
    {
        get => isScriptRunning;
        private set => Set(ref isScriptRunning, value);
    }

    [JsonIgnore]
    public bool IsShutterLocked
    {
        get => isShutterLocked;
        set => Set(ref isShutterLocked, value);
    }

    [JsonIgnore]
    public int JPEGQuality
    {
        get => jpegQuality;
        set => Set(nameof(JPEGQuality), ref jpegQuality, value);
    }

    [JsonIgnore]
    public string LensType
    {
        get => lensType;
        private set => Set(nameof(LensType), ref lensType, value);
    }

    [JsonIgnore]
    public float MaxFocus
    {
        get => maxFocus;
        private set => Set(ref maxFocus, value);
    }

    [JsonIgnore]
    public float MaxZoom
    {
        get => maxZoom;
        private set => Set(ref maxZoom, value);
    }

    /// <summary>
    /// AFLimitAsync sends this as the second limit. It is set from the AFModeCmd parameter, or from
    /// focus.NearLimit on the initial state load.
    /// </summary>
    [JsonIgnore]
    public int NearLimit
    {
        get => nearLimit;
        set => Set(ref nearLimit, value);
    }

    /// <summary>
    /// Persisted with the settings. SetNicknameCmd sends the current value to the camera.
    /// </summary>
    public string Nickname
    {
        get => nickname;
        set => Set(ref nickname, value);
    }

    [JsonIgnore]
    public RelayCommand ReinitializeCameraCmd => reinitializeCameraCmd ?? (reinitializeCameraCmd = new RelayCommand(async () =>
    {
        await ReinitializeCameraAsync();
    }));

    public bool ResetCameraOnFailure
    {
        get => resetCameraOnFailure;
        set => Set(ref resetCameraOnFailure, value);
    }

    [JsonIgnore]
    public RelayCommand ResetShutterLimitCmd => resetShutterLimitCmd ?? (resetShutterLimitCmd = new RelayCommand(async () =>
    {
        await ResetShutterLimitAsync();
    }));

    [JsonIgnore]
    public RelayCommand RestartCameraCmd => restartCameraCmd ?? (restartCameraCmd = new RelayCommand(async () =>
    {
        await RestartCameraAsync();

    }));

    /// <summary>
    /// true switches to manual exposure and false to auto. The exposure state is read back
    /// afterwards.
    /// </summary>
    [JsonIgnore]
    public RelayCommand<bool> SetExposureCmd => setExposureCmd ?? (setExposureCmd = new RelayCommand<bool>(async e =>
    {
        await SetExposureAsync(e);
    }));

    /// <summary>
    /// The camera's rounded answer is written first. A partial state read then overwrites it
    /// together with ISO, shutter and compensation.
    /// </summary>
    [JsonIgnore]
    public RelayCommand<int> SetExposureValueCmd => setExposureValueCmd ?? (setExposureValueCmd = new RelayCommand<int>(async e =>
    {
        await SetExposureValueAsync(e);
        await GetExposureStateAsync();
    }));

    [JsonIgnore]
    public RelayCommand<bool> SetFocusCmd => setFocusCmd ?? (setFocusCmd = new RelayCommand<bool>(async f =>
    {
        await SetFocusAsync(f);
    }));

    [JsonIgnore]
    public RelayCommand<bool> SetJpegImageFormatCmd => setJpegImageFormatCmd ?? (setJpegImageFormatCmd = new RelayCommand<bool>(async e =>
    {
        IsJpeg = e;
        ImageFormatChanged?.Invoke(this, e);
    }));

    /// <summary>
    /// The command itself makes no request. Setting JPEGQuality fires the PropertyChanged handler,
    /// which sends /still/jpegquality/{value}.
    /// </summary>
    [JsonIgnore]
    public RelayCommand<int> SetJpegQualityCmd => setJpegQualityCmd ?? (setJpegQualityCmd = new RelayCommand<int>(quality =>
    {
        JPEGQuality = quality;
    }));

    [JsonIgnore]
    public RelayCommand SetNicknameCmd => setNicknameCmd ?? (setNicknameCmd = new RelayCommand(async () =>
    {
        await SetNicknameAsync(Nickname);
    }));

    [JsonIgnore]
    public RelayCommand SetShutterLimitCmd => setShutterLimitCmd ?? (setShutterLimitCmd = new RelayCommand(async () =>
    {
        await SetShutterLimitAsync();

    }));

    /// <summary>
    /// Enabled while the shutter is below 33333333 nanoseconds. ShutterUpCmd uses 15385 as its
    /// bound on the other side, so the two steps stay inside that span.
    /// </summary>
    [JsonIgnore]
    public RelayCommand ShutterDownCmd => shutterDownCmd ?? (shutterDownCmd = new RelayCommand(async () =>
    {
        await ShutterDownAsync();
    }, () => shutterSpeed < 33333333));

    /// <summary>
    /// Updated only from the limit up/down replies. The set and reset requests discard their
    /// results and leave this value unchanged.
    /// </summary>
    [JsonIgnore]
    public long ShutterLimit
    {
        get => shutterLimit;
        set => Set(ref shutterLimit, value);
    }

    [JsonIgnore]
    public RelayCommand ShutterLimitDownCmd => shutterLimitDownCmd ?? (shutterLimitDownCmd = new RelayCommand(async () =>
    {
        await ShutterLimitDownAsync();
    }));

    [JsonIgnore]
    public RelayCommand ShutterLimitUpCmd => shutterLimitUpCmd ?? (shutterLimitUpCmd = new RelayCommand(async () =>
    {
        await ShutterLimitUpAsync();
    }));

    [JsonIgnore]
    public long ShutterSpeed
    {
        get => shutterSpeed;
        set
        {
            if (Set(ref shutterSpeed, value))
            {
                ShutterUpCmd.RaiseCanExecuteChanged();
                ShutterDownCmd.RaiseCanExecuteChanged();
            }
        }
    }

    [JsonIgnore]
    public RelayCommand ShutterUpCmd => shutterUpCmd ?? (shutterUpCmd = new RelayCommand(async () =>
    {
        await ShutterUpAsync();
    }, () => shutterSpeed > 15385));

    /// <summary>
    /// The local lock flag picks the action. Both branches finish by reading exposure state, which
    /// refreshes the flag from the camera.
    /// </summary>
    [JsonIgnore]
    public RelayCommand ToggleShutterCmd => toggleShutterCmd ?? (toggleShutterCmd = new RelayCommand(async () =>
    {
        if (IsShutterLocked)
        {
            await UnlockShutterAsync();
        }
        else
        {
            await LockShutterAsync();
        }
    }));

    /// <summary>
    /// Zoom in stays disabled until the initial state load sets MaxZoom, because zoomValue &lt; 0
    /// never holds for a non-negative zoom. Zoom out stops at 1.
    /// </summary>
    [JsonIgnore]
    public RelayCommand ZoomInCmd => zoomInCmd ?? (zoomInCmd = new RelayCommand(async () =>
    {
        await ZoomInAsync();
    }, () => zoomValue < maxZoom));

    [JsonIgnore]
    public RelayCommand ZoomOutCmd => zoomOutCmd ?? (zoomOutCmd = new RelayCommand(async () =>
    {
        await ZoomOutAsync();
    }, () => zoomValue > 1));

    [JsonIgnore]
    public int ZoomValue
    {
        get => zoomValue;
        set
        {
            if (Set(ref zoomValue, value))
            {
                ZoomInCmd.RaiseCanExecuteChanged();
                ZoomOutCmd.RaiseCanExecuteChanged();
            }
        }
    }

    #endregion commands
    /// <summary>
    /// Completes at once without reading the clone.
    /// </summary>
    public Task ApplySettingsAsync(object clone)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The reads happen on the calling thread, and all property writes happen in one dispatcher
    /// call so bindings and command guards update together. With initial set to true, it also loads
    /// lens type, near limit and nickname, which later refreshes leave as they are.
    /// </summary>
    public async Task ApplyStateAsync(RayfinState state, bool initial = false)
    {
        state.TryGetValue("exposure.ExposureValue", out float ev);
        state.TryGetValue("exposure.IsAutoExposure", out bool isAuto);
        state.TryGetValue("strobecompensation.ExposureStops", out int strobeCompensation);
        state.TryGetValue("iso.ISOValue", out int iso);
        state.TryGetValue("shutter.ShutterNanoseconds", out long ss);
        state.TryGetValue("shutter.IsShutterLocked", out bool locked);
        state.TryGetValue("focus.FocusValue", out float focus);
        state.TryGetValue("lens.ZoomLevel", out float zoom);
        state.TryGetValue("focus.IsAutoFocus", out bool isAutoFocus);
        state.TryGetValue("script.IsScriptExecuting", out bool isScriptExecuting);
        state.TryGetValue("still.IsMonoEnabled", out bool isMono);
        state.TryGetValue("still.ImageFormat", out string imageFormat);
        state.TryGetValue("still.JPEGQuality", out int jpq);

        dispatcher.Invoke(() =>
        {
            ExposureValue = ev;
            ShutterSpeed = ss;
            ISO = iso;
            IsShutterLocked = locked;
            ExposureStops = strobeCompensation;
            IsManualExposure = !isAuto;
            FocusValue = focus;
            // Convert.ToInt32 rounds to the nearest integer, with ties going to even: a zoom of
            // 2.5 becomes 2 and 3.5 becomes 4.
            ZoomValue = Convert.ToInt32(zoom);
            IsManualFocus = !isAutoFocus;
            IsScriptRunning = isScriptExecuting;
            IsMonoEnabled = isMono;
            // A non-empty format string decides IsJpeg, and any value other than "raw" means JPEG.
            if (imageFormat != string.Empty)
            {
                IsJpeg = imageFormat != "raw";
            }
            JPEGQuality = jpq;
        });

        if (initial)
        {
            state.TryGetValue("lens.LensType", out string lensType);
            state.TryGetValue("focus.NearLimit", out int focusLimit);
            state.TryGetValue("device.Nickname", out string nickname);
            // LensType is assigned before the two limits because they read it. An "FCB" lens gives
            // MaxFocus 15 and MaxZoom 20; any other type gives 9.75 and 10.
            dispatcher.Invoke(() =>
            {
                LensType = lensType;
                NearLimit = focusLimit;
                MaxFocus = LensType == "FCB" ? 15 : 9.75f;
                MaxZoom = LensType == "FCB" ? 20 : 10;
                Nickname = nickname;
            });
        }
    }

    /// <summary>
    /// The returned value is discarded, so ShutterLimit keeps its old value until a limit step
    /// reads it again.
    /// </summary>
    public async Task ResetShutterLimitAsync()
    {
        await restHelper.RestGetAsync<long>($"/exposure/shutter/limit/reset");
    }


    /// <summary>
    /// The dialog appears only after the reboot request has completed.
    /// </summary>
    public async Task RestartCameraAsync()
    {
        await restHelper.RestGetAsync<long>($"/device/reboot");
        dialogService.Show("The camera is restarting.");
    }

    /// <summary>
    /// Ignored in manual focus or when region focus is off. Coordinates use the invariant culture,
    /// so a click at (120.5, 64) sends /lens/focus/region/120.5/64 on any locale. The method then
    /// polls every 100 ms until the camera reports focus locked or the reply cannot be parsed.
    /// </summary>
    public async Task SetAFRegionAsync(Point clickCoordinates)
    {
        if (!IsManualFocus && IsAFRegionEnabled)
        {
            await restHelper.RestGetAsync($"/lens/focus/region/{clickCoordinates.X.ToString(CultureInfo.InvariantCulture)}/{clickCoordinates.Y.ToString(CultureInfo.InvariantCulture)}");

            while (await IsFocusingAsync())
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// Each enable method sets the mode flag right after its request. The following state read then
    /// overwrites it from the camera's IsAutoExposure entry.
    /// </summary>
    public async Task SetExposureAsync(bool isManual)
    {
        if (isManual)
        {
            await EnableManualExposureAsync();
        }
        else
        {
            await EnableAutoExposureAsync();
        }
        await GetExposureStateAsync();
    }

    /// <summary>
    /// Convert.ToInt32 rounds the camera's float reply, ties to even, so 1.5 becomes 2 and -0.5
    /// becomes 0.
    /// </summary>
    public async Task SetExposureValueAsync(int value)
    {
        float result = await restHelper.RestGetAsync<float>($"/exposure/ev/{value}");
        _ = dispatcher.Invoke(() =>
        {
            return ExposureValue = Convert.ToInt32(result);
        });
    }

    /// <summary>
    /// GetLensStateAsync has no try/catch, unlike the exposure path, so a failed partial-state
    /// request surfaces as an exception from this method.
    /// </summary>
    public async Task SetFocusAsync(bool isManual)
    {
        if (isManual)
        {
            await EnableManualFocusAsync();
        }
        else
        {
            await EnableAutoFocusAsync();
        }
        await GetLensStateAsync();
    }

    /// <summary>
    /// The request is clamped into the range 0.1 to MaxFocus, so asking for 12 on a non-"FCB" lens
    /// sends 9.75. Math.Clamp throws when MaxFocus is below 0.1, so this needs the initial state
    /// load first.
    /// </summary>
    public async Task SetFocusValueAsync(float value)
    {
        value = Math.Clamp(value, 0.1f, MaxFocus);
        IsFocusBusy = lensType == "FCB";
        float result = await restHelper.RestGetAsync<float>($"/lens/focus/{value.ToString(CultureInfo.InvariantCulture)}");
        _ = dispatcher.Invoke(() =>
        {
            return FocusValue = result;
        });
        IsFocusBusy = false;
    }

    /// <summary>
    /// The camera may return a different ISO than the one requested. That reply, narrowed from long
    /// to int, becomes ISO.
    /// </summary>
    public async Task SetISOAsync(int value)
    {
        long result = await restHelper.RestGetAsync<long>($"/exposure/iso/{value}");
        _ = dispatcher.Invoke(() =>
        {
            return ISO = Convert.ToInt32(result);
        });
    }

    /// <summary>
    /// The camera takes the new name from the path. The dialog tells the user the name only shows
    /// after a restart.
    /// </summary>
    public async Task SetNicknameAsync(string nickname)
    {
        await restHelper.RestGetAsync($"/device/nickname/{nickname}");
        dialogService.Show($"Nickname set to: {nickname}\nPlease restart the camera to see this change reflected.");
    }

    /// <summary>
    /// ShutterSpeed takes the camera's returned nanoseconds, not the requested value.
    /// </summary>
    public async Task SetShutterAsync(long value)
    {
        long result = await restHelper.RestGetAsync<long>($"/exposure/shutter/{value}");
        _ = dispatcher.Invoke(() =>
        {
            return ShutterSpeed = Convert.ToInt64(result);
        });
    }

    public async Task SetShutterLimitAsync()
    {
        await restHelper.RestGetAsync<long>($"/exposure/shutter/limit/set");
    }

    /// <summary>
    /// The target is sent as an integer, and the float reply is rounded to the nearest integer,
    /// ties to even, before it becomes ZoomValue.
    /// </summary>
    public async Task ZoomToAsync(int value)
    {
        float result = await restHelper.RestGetAsync<float>($"/lens/zoom/{value}");

        _ = dispatcher.Invoke(() =>
        {
            return ZoomValue = Convert.ToInt32(result);
        });
    }

    /// <summary>
    /// The three requests are awaited in turn: the limits first, then the capture restart, then the
    /// exposure settings reload.
    /// </summary>
    private async Task AFLimitAsync()
    {
        await restHelper.RestGetAsync($"/lens/focus/limit/{farLimit}/{nearLimit}");
        await restHelper.RestGetAsync($"/capture/restart");
        await restHelper.RestGetAsync($"/exposure/loadsettings");
    }

    private async Task EnableAutoExposureAsync()
    {
        await restHelper.RestGetAsync($"/exposure/auto");
        IsManualExposure = false;
    }

    /// <summary>
    /// After switching to auto, this polls every 100 ms until the camera reports focus locked.
    /// SetFocusAsync therefore reads lens state only once autofocus has settled or the lock reply
    /// stops parsing.
    /// </summary>
    private async Task EnableAutoFocusAsync()
    {
        await restHelper.RestGetAsync($"/lens/focus/auto");
        IsManualFocus = false;
        while (await IsFocusingAsync())
        {
            await Task.Delay(100);
        }
    }

    private async Task EnableManualExposureAsync()
    {
        await restHelper.RestGetAsync($"/exposure/manual");
        IsManualExposure = true;
    }

    private async Task EnableManualFocusAsync()
    {
        await restHelper.RestGetAsync($"/lens/focus/manual");
        IsManualFocus = true;
    }

    /// <summary>
    /// ExposureValue is stepped locally before the request so the ±12 guards update at once. The
    /// state read that follows replaces it with the camera's value. From 11, the local step reaches
    /// 12 and disables ExposureUpCmd straight away.
    /// </summary>
    private async Task ExposureDownAsync()
    {
        ExposureValue = ExposureValue - 1;
        await restHelper.RestGetAsync<float>($"/exposure/ev/down");
        await GetExposureStateAsync();
    }

    /// <summary>
    /// ExposureStops comes straight from the camera's reply, and its setter re-queries both stops
    /// commands.
    /// </summary>
    private async Task ExposureStopsDownAsync()
    {
        ExposureStops = await restHelper.RestGetAsync<int>($"/exposure/strobecompensation/down");
    }

    private async Task ExposureStopsUpAsync()
    {
        ExposureStops = await restHelper.RestGetAsync<int>($"/exposure/strobecompensation/up");
    }

    private async Task ExposureUpAsync()
    {
        ExposureValue = ExposureValue + 1;
        await restHelper.RestGetAsync<float>($"/exposure/ev/up");
        await GetExposureStateAsync();
    }

    /// <summary>
    /// The camera moves by its own step size and returns the new focus, which replaces FocusValue.
    /// </summary>
    private async Task FocusFarAsync()
    {
        IsFocusBusy = lensType == "FCB";
        float result = await restHelper.RestGetAsync<float>($"/lens/focus/far");
        _ = dispatcher.Invoke(() =>
        {
            return FocusValue = result;
        });
        IsFocusBusy = false;
    }

    private async Task FocusFarFasterAsync()
    {
        IsFocusBusy = lensType == "FCB";
        // Steps half a unit toward far in one request; the value is formatted with the invariant
        // culture, so the path always uses a dot decimal separator.
        float result = await restHelper.RestGetAsync<float>($"/lens/focus/{(FocusValue - 0.5).ToString(CultureInfo.InvariantCulture)}");
        _ = dispatcher.Invoke(() =>
        {
            return FocusValue = result;
        });
        IsFocusBusy = false;
    }

    private async Task FocusNearAsync()
    {
        IsFocusBusy = lensType == "FCB";
        float result = await restHelper.RestGetAsync<float>($"/lens/focus/near");
        _ = dispatcher.Invoke(() =>
        {
            return FocusValue = result;
        });
        IsFocusBusy = false;
    }

    /// <summary>
    /// Moves half a unit toward near in one absolute request, so FocusValue 3 sends
    /// /lens/focus/3.5. The guard checks focus below MaxFocus before the step, and the camera's
    /// reply becomes the new value.
    /// </summary>
    private async Task FocusNearFasterAsync()
    {
        IsFocusBusy = lensType == "FCB";
        float result = await restHelper.RestGetAsync<float>($"/lens/focus/{(FocusValue + 0.5).ToString(CultureInfo.InvariantCulture)}");
        _ = dispatcher.Invoke(() =>
        {
            return FocusValue = result;
        });
        IsFocusBusy = false;
    }

    /// <summary>
    /// Posts a JSON array of the wanted sections,
    /// ["exposure","strobecompensation","iso","shutter"], and wraps the string-to-string reply in a
    /// RayfinState. A non-success status leaves every property unchanged. Exceptions are written to
    /// the event log instead of reaching the calling command.
    /// </summary>
    private async Task GetExposureStateAsync()
    {
        StringContent _content = new StringContent(JsonSerializer.Serialize(new List<string>
        {
            "exposure", "strobecompensation", "iso", "shutter"
        }));

        try
        {
            HttpResponseMessage response = await restHelper.RestPostAsync($"/state/partial", _content);

            if (!response.IsSuccessStatusCode)
            {
                return;
            }
            RayfinState state = new(await response.Content.ReadFromJsonAsync<Dictionary<string, string>>());
            state.TryGetValue("exposure.ExposureValue", out float ev);
            state.TryGetValue("exposure.IsAutoExposure", out bool isAuto);
            state.TryGetValue("strobecompensation.ExposureStops", out int strobeCompensation);
            state.TryGetValue("iso.ISOValue", out int iso);
            state.TryGetValue("shutter.ShutterNanoseconds", out long ss);
            state.TryGetValue("shutter.IsShutterLocked", out bool locked);


            dispatcher.Invoke(() =>
            {
                ExposureValue = ev;
                ShutterSpeed = ss;
                ISO = iso;
                IsShutterLocked = locked;
                ExposureStops = strobeCompensation;
                IsManualExposure = !isAuto;
            });
        }
        catch (Exception ex)
        {
            SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry(nameof(RayfinControlVM) + "." +
                nameof(GetExposureStateAsync), "Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends the same partial-state request for the lens and focus sections, refreshing focus, zoom
    /// and focus mode.
    /// </summary>
    private async Task GetLensStateAsync()
    {
        StringContent _content = new StringContent(JsonSerializer.Serialize(new List<string>
        {
            "lens", "focus"
        }));
        HttpResponseMessage response = await restHelper.RestPostAsync($"/state/partial", _content);

        if (!response.IsSuccessStatusCode)
        {
            return;
        }
        RayfinState state = new(await response.Content.ReadFromJsonAsync<Dictionary<string, string>>());

        state.TryGetValue("focus.FocusValue", out float focus);
        state.TryGetValue("lens.ZoomLevel", out float zoom);
        state.TryGetValue("focus.IsAutoFocus", out bool isAutoFocus);

        dispatcher.Invoke(() =>
        {
            FocusValue = focus;
            ZoomValue = Convert.ToInt32(zoom);
            IsManualFocus = !isAutoFocus;
        });
    }

    /// <summary>
    /// Reads the lock flag as plain text. "true" means locked, so IsFocusing becomes false and the
    /// polling loops stop. A null response or a body that bool.TryParse rejects returns false
    /// without touching IsFocusing.
    /// </summary>
    private async Task<bool> IsFocusingAsync()
    {
        HttpResponseMessage message = await restHelper.RestGetResponseAsync($"/lens/focus/islocked");
        if (message != null)
        {
            string result = await message.Content.ReadAsStringAsync();

            if (bool.TryParse(result, out bool value))
            {
                IsFocusing = !value;
                return IsFocusing;
            }
        }

        return false;
    }

    /// <summary>
    /// The camera picks the next lower ISO. Its reply becomes ISO, which re-queries both ISO step
    /// commands.
    /// </summary>
    private async Task ISODownAsync()
    {
        int result = await restHelper.RestGetAsync<int>($"/exposure/iso/down");
        _ = dispatcher.Invoke(() =>
        {
            return ISO = result;
        });
    }
    private async Task ISOUpAsync()
    {
        int result = await restHelper.RestGetAsync<int>($"/exposure/iso/up");
        _ = dispatcher.Invoke(() =>
        {
            return ISO = result;
        });
    }

    /// <summary>
    /// Locks the shutter, switches to auto exposure, then reads exposure state so IsShutterLocked
    /// and IsManualExposure match the camera.
    /// </summary>
    private async Task LockShutterAsync()
    {
        await restHelper.RestGetAsync<long>($"/exposure/shutter/lock");
        await EnableAutoExposureAsync();
        await GetExposureStateAsync();
    }

    /// <summary>
    /// Restarts only the capture, whereas RestartCameraAsync reboots the device.
    /// </summary>
    private async Task ReinitializeCameraAsync()
    {
        await restHelper.RestGetAsync($"/capture/restart");
        dialogService.Show("The camera is reinitializing.");
    }

    /// <summary>
    /// The reply replaces ShutterSpeed, and the setter re-queries both shutter step guards.
    /// </summary>
    private async Task ShutterDownAsync()
    {
        long result = await restHelper.RestGetAsync<long>($"/exposure/shutter/down");
        _ = dispatcher.Invoke(() =>
        {
            return ShutterSpeed = result;
        });
    }

    /// <summary>
    /// The limit steps are the only places here that update ShutterLimit, each from the camera's
    /// reply.
    /// </summary>
    private async Task ShutterLimitDownAsync()
    {
        long result = await restHelper.RestGetAsync<long>($"/exposure/shutter/limit/down");
        _ = dispatcher.Invoke(() =>
        {
            return ShutterLimit = result;
        });
    }

    private async Task ShutterLimitUpAsync()
    {
        long result = await restHelper.RestGetAsync<long>($"/exposure/shutter/limit/up");
        _ = dispatcher.Invoke(() =>
        {
            return ShutterLimit = result;
        });
    }

    private async Task ShutterUpAsync()
    {
        long result = await restHelper.RestGetAsync<long>($"/exposure/shutter/up");
        _ = dispatcher.Invoke(() =>
        {
            return ShutterSpeed = result;
        });
    }

    private async Task UnlockShutterAsync()
    {
        await restHelper.RestGetAsync($"/exposure/shutter/unlock");
        await GetExposureStateAsync();
    }

    /// <summary>
    /// IsBusy wraps the request only for "FCB" lenses. The float reply is rounded to the nearest
    /// integer, ties to even, so 3.5 becomes 4.
    /// </summary>
    private async Task ZoomInAsync()
    {
        IsBusy = lensType == "FCB";
        float result = await restHelper.RestGetAsync<float>($"/lens/zoom/in");
        _ = dispatcher.Invoke(() =>
        {
            return ZoomValue = Convert.ToInt32(result);
        });
        IsBusy = false;
    }

    private async Task ZoomOutAsync()
    {
        IsBusy = lensType == "FCB";
        float result = await restHelper.RestGetAsync<float>($"/lens/zoom/out");
        _ = dispatcher.Invoke(() =>
        {
            return ZoomValue = Convert.ToInt32(result);
        });
        IsBusy = false;
    }
}
