/*
 * Fans each camera command out from one view model to every started unit, then brings the units
 * back into agreement. Most commands follow the same path: snapshot the started units and one
 * value, run each unit's own command in parallel, wait 200 ms, and take the first unit whose value
 * moved the expected way as the reference. The remaining units are then set to that value, and the
 * reference is mirrored into this object's property, which re-evaluates the related commands.
 * Input start changes recompute IsAllRayfins. Setting IsActive to true runs ResetAsync, which puts
 * every started unit on a common baseline.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Grid;
using DravaFen.Features.Recording;
using SymeBex.FenreRia.Services;
using System.ComponentModel;
using System.Text.Json.Serialization;
using Application = System.Windows.Application;

namespace DravaFen.Features.Rayfin
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MultiRayfinControlVM : ObservableObject, ISetting, IId,IGridModeTracker
    {
        private readonly DravaFen.Features.Grid.GridPathSourceVM gridPathSourceVM;
        /// <summary>
        /// Each non-null entry is subscribed in the constructor. The entry count also decides
        /// whether ApplySettingsAsync forces IsActive off.
        /// </summary>
        private readonly IEnumerable<InputMonitorService> inputs;
        /// <summary>
        /// Source of every unit-facing query: camera view models, LED, laser and aux settings are
        /// all reached through these services, filtered to those whose input is started.
        /// </summary>
        private readonly IEnumerable<RayfinService> rayfinControlServices;
        private readonly IEnumerable<SoldeNiaRecorderVM> recordingVMs;
        /// <summary>
        /// Storage services are written together by IsMultiInternal and aligned to the first entry
        /// in ResetAsync.
        /// </summary>
        private readonly IEnumerable<RayfinStorageService> storageServices;
        private readonly SoldeNia.WPF.Shared.Dispatch.IDispatcher dispatcher;
        /// <summary>
        /// Command backing fields are filled lazily on first getter access, so each property keeps
        /// returning the same instance and RaiseCanExecuteChanged reaches whatever is bound to it.
        /// </summary>
        private RelayCommand exposureDownCmd;
        private int exposureStops;
        private RelayCommand exposureStopsDownCmd;
        private RelayCommand exposureStopsUpCmd;
        private RelayCommand exposureUpCmd;
        private float exposureValue;
        private RelayCommand focusFarCmd;
        private RelayCommand focusFarFasterCmd;
        private RelayCommand focusNearCmd;
        private RelayCommand focusNearFasterCmd;
        private float focusValue;
        private bool hasVideo;
        private bool isActive;
        private bool isAllRayfins;
        private bool isMultiInternal;
        /// <summary>
        /// Starts true, the same value ResetAsync derives when no started unit reports a non-JPEG
        /// format.
        /// </summary>
        private bool isMultiJpeg = true;
        private bool isMultiLampOn;
        private bool isMultiLaser;
        private bool isMultiLaserOn;
        private bool isMultiLED;
        private bool isMultiStrobeEnabled;
        private int iso;
        private RelayCommand isoDownCmd;
        private RelayCommand isoUpCmd;
        private RelayCommand resetShutterLimitCmd;
        private RelayCommand<bool> setExposureCmd;
        private RelayCommand<int> setExposureValueCmd;
        private RelayCommand<bool> setFocusCmd;
        private RelayCommand<bool> setIsActiveCmd;
        private RelayCommand<bool> setLampCmd;
        private RelayCommand<bool> setMultiStorageCmd;
        private RelayCommand setShutterLimitCmd;
        private RelayCommand<bool> setStrobeCmd;
        private RelayCommand shutterDownCmd;
        private RelayCommand shutterLimitDownCmd;
        private RelayCommand shutterLimitUpCmd;
        private long shutterSpeed;
        private RelayCommand shutterUpCmd;
        private RelayCommand<bool> toggleLaserCmd;
        private RelayCommand zoomInCmd;
        private RelayCommand zoomOutCmd;
        /// <summary>
        /// Starts at 1, the lower bound that ZoomOutCmd checks against.
        /// </summary>
        private int zoomValue = 1;

        /// <summary>
        /// Builds a settings-only instance: only Id is set, every service field stays null and the
        /// PropertyChanged handler is not attached, so IsActive changes here never start
        /// ResetAsync.
        /// </summary>
        [JsonConstructor]
        public MultiRayfinControlVM(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Constructor chosen by the MvvmLight IoC container. It wires the services, the IsActive
        /// reset handler and the input start subscriptions.
        /// </summary>
        [GalaSoft.MvvmLight.Ioc.PreferredConstructorAttribute]
        public MultiRayfinControlVM(IDispatcher dispatcher, IEnumerable<InputMonitorService> inputs, IEnumerable<RayfinService> rayfinControlVMs, IEnumerable<RayfinStorageService> storageServices,GridPathSourceVM gridPathSourceVM)
        {
            this.gridPathSourceVM = gridPathSourceVM;
            this.dispatcher = dispatcher;
            this.inputs = inputs;
            this.rayfinControlServices = rayfinControlVMs;
            this.storageServices = storageServices;

            // Attached before any input events can arrive, so the first IsActive change to true
            // already triggers ResetAsync.
            PropertyChanged += MultiRayfinControlVM_PropertyChanged;

            // Null inputs are skipped. Each remaining input recomputes IsAllRayfins whenever its
            // started state changes.
            inputs.Where(r => r != null).ToList().ForEach(r => r.IsStartedChanged += Input_IsStartedChanged);
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ExposureDownCmd
        {
            get
            {
                // Enabled while any started unit's ExposureValue is above -12. Example: units A
                // and B both at 2; after the wait A reads 1 and B still reads 2, so 1 becomes the
                // expected value, B is set to 1, and this object's ExposureValue becomes 1.
                return exposureDownCmd ?? (exposureDownCmd = new RelayCommand(async () =>
                {
                    // The list fixes the set of units compared after the wait. The dictionary keys
                    // are view model instances, so ToDictionary would throw if the same instance
                    // appeared twice.
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ExposureValue);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ExposureDownCmd.Execute(null));
                    // This fixed delay is the only wait before the values are read back. A unit
                    // that has not reported its new value by then counts as unchanged.
                    await Task.Delay(200);
                    // Null means no unit moved down, for example because all were already at their
                    // limit, and nothing is synchronised or mirrored.
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ExposureValue < originalValue[r]);
                    if (r == null)
                        return;
                    float expectedValue = r.ExposureValue;
                    // Only units not already at the expected value are written. The (int) cast
                    // truncates toward zero, so -1.5 is sent as -1.
                    await Task.WhenAll(rayfins.Where(r => r.ExposureValue != expectedValue).Select(r => r.SetExposureValueAsync((int)expectedValue)));
                    // The setter raises CanExecuteChanged on the exposure commands, so it is
                    // routed through the dispatcher. Convert.ToInt32 rounds to the nearest
                    // integer, with halves going to even.
                    dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(expectedValue));
                }, () => GetStartedRayfins().Any(r => r.ExposureValue > -12)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public int ExposureStops
        {
            get => exposureStops;
            set
            {
                // A real change re-evaluates both stops commands, whose enablement depends on the
                // units' stops.
                if (Set(() => ExposureStops, ref exposureStops, value))
                {
                    ExposureStopsDownCmd.RaiseCanExecuteChanged();
                    ExposureStopsUpCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ExposureStopsDownCmd
        {
            get
            {
                // Enabled while any started unit has stops above 0. Unlike the exposure value
                // commands, the lagging units are not pushed to the new stops; only this object's
                // ExposureStops is mirrored, and that happens without the dispatcher.
                return exposureStopsDownCmd ?? (exposureStopsDownCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ExposureStops);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ExposureStopsDownCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ExposureStops < originalValue[r]);
                    if (r == null)
                        return;
                    var a = r.ExposureStops;
                    ExposureStops = a;
                }, () => GetStartedRayfins().Any(r => r.ExposureStops > 0)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ExposureStopsUpCmd
        {
            get
            {
                // Enabled while any started unit has stops below 15. It mirrors the first unit
                // whose stops rose and does not push that value to the others.
                return exposureStopsUpCmd ?? (exposureStopsUpCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ExposureStops);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ExposureStopsUpCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ExposureStops > originalValue[r]);
                    if (r == null)
                        return;
                    var a = r.ExposureStops;
                    ExposureStops = a;
                }, () => GetStartedRayfins().Any(r => r.ExposureStops < 15)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ExposureUpCmd
        {
            get
            {
                // Enabled while any started unit's ExposureValue is below 12. It is the same
                // reconcile path as ExposureDownCmd, with the reference chosen as the first unit
                // whose value rose.
                return exposureUpCmd ?? (exposureUpCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ExposureValue);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ExposureUpCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ExposureValue > originalValue[r]);
                    if (r == null)
                        return;
                    float expectedValue = r.ExposureValue;
                    await Task.WhenAll(rayfins.Where(r => r.ExposureValue != expectedValue).Select(r => r.SetExposureValueAsync((int)expectedValue)));
                    dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(expectedValue));
                }, () => GetStartedRayfins().Any(r => r.ExposureValue < 12)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public float ExposureValue
        {
            get => exposureValue;
            set
            {
                // A change re-evaluates ExposureUpCmd and ExposureDownCmd, whose enablement
                // depends on the units' exposure values.
                if (Set(() => ExposureValue, ref exposureValue, value))
                {
                    ExposureUpCmd.RaiseCanExecuteChanged();
                    ExposureDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand FocusFarCmd
        {
            get
            {
                // Far is detected as a drop in FocusValue; the command is enabled while any
                // started unit's FocusValue is above 0.1. The float reference is passed on without
                // rounding.
                return focusFarCmd ?? (focusFarCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.FocusValue);
                    Parallel.ForEach(GetStartedRayfins(), r => r.FocusFarCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.FocusValue < originalValue[r]);
                    if (r == null)
                        return;
                    float expectedValue = r.FocusValue;
                    await Task.WhenAll(rayfins.Where(r => r.FocusValue != expectedValue).Select(r => r.SetFocusValueAsync(expectedValue)));
                    dispatcher.Invoke(() => FocusValue = expectedValue);
                }, () => GetStartedRayfins().Any(r => r.FocusValue > 0.1)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand FocusFarFasterCmd
        {
            get
            {
                // Uses the same detection and bound as FocusFarCmd, but runs each unit's faster
                // far command.
                return focusFarFasterCmd ?? (focusFarFasterCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.FocusValue);
                    Parallel.ForEach(GetStartedRayfins(), r => r.FocusFarFasterCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.FocusValue < originalValue[r]);
                    if (r == null)
                        return;
                    float expectedValue = r.FocusValue;
                    await Task.WhenAll(rayfins.Where(r => r.FocusValue != expectedValue).Select(r => r.SetFocusValueAsync(expectedValue)));
                    dispatcher.Invoke(() => FocusValue = expectedValue);
                }, () => GetStartedRayfins().Any(r => r.FocusValue > 0.1)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand FocusNearCmd
        {
            get
            {
                // Near is detected as a rise in FocusValue. The command is enabled while any
                // started unit is below its own MaxFocus, so units with different maxima are each
                // checked against their own limit.
                return focusNearCmd ?? (focusNearCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.FocusValue);
                    Parallel.ForEach(GetStartedRayfins(), r => r.FocusNearCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.FocusValue > originalValue[r]);
                    if (r == null)
                        return;
                    float expectedValue = r.FocusValue;
                    await Task.WhenAll(rayfins.Where(r => r.FocusValue != expectedValue).Select(r => r.SetFocusValueAsync(expectedValue)));
                    dispatcher.Invoke(() => FocusValue = expectedValue);
                }, () => GetStartedRayfins().Any(r => r.FocusValue < r.MaxFocus)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand FocusNearFasterCmd
        {
            get
            {
                // Faster variant of FocusNearCmd, using the same per-unit MaxFocus bound and the
                // same rise detection.
                return focusNearFasterCmd ?? (focusNearFasterCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.FocusValue);
                    Parallel.ForEach(GetStartedRayfins(), r => r.FocusNearFasterCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.FocusValue > originalValue[r]);
                    if (r == null)
                        return;
                    float expectedValue = r.FocusValue;
                    await Task.WhenAll(rayfins.Where(r => r.FocusValue != expectedValue).Select(r => r.SetFocusValueAsync(expectedValue)));
                    dispatcher.Invoke(() => FocusValue = expectedValue);
                }, () => GetStartedRayfins().Any(r => r.FocusValue < r.MaxFocus)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public float FocusValue
        {
            get => focusValue;
            set
            {
                // A single focus change re-evaluates all four focus commands, because they share
                // FocusValue as their input.
                if (Set(() => FocusValue, ref focusValue, value))
                {
                    FocusFarCmd.RaiseCanExecuteChanged();
                    FocusNearCmd.RaiseCanExecuteChanged();
                    FocusFarFasterCmd.RaiseCanExecuteChanged();
                    FocusNearFasterCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Set by ResetAsync: false when any started input lacks video, true before the baseline
        /// settings are applied.
        /// </summary>
        public bool HasVideo
        {
            get => hasVideo;
            set => Set(() => HasVideo, ref hasVideo, value);
        }

        /// <summary>
        /// Primary key for the settings store. It is serialised because it has no JsonIgnore
        /// attribute.
        /// </summary>
        [SoldeNia.WPF.Infrastructure.Settings.PrimaryKeyAttribute]
        public int Id { get; set; }

        /// <summary>
        /// Serialised and copied by ApplySettingsAsync. A change to true starts ResetAsync through
        /// the PropertyChanged handler attached in the DI constructor.
        /// </summary>
        public bool IsActive
        {
            get => isActive;
            set => Set(() => IsActive, ref isActive, value);
        }

        /// <summary>
        /// True when no started input is something other than a RayfinRTSPInputVM. With no started
        /// inputs at all, Any returns false and the flag becomes true.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsAllRayfins
        {
            get => isAllRayfins;
            set
            {
                // Set returns true only when the stored value changed.
                if (Set(() => IsAllRayfins, ref isAllRayfins, value))
                {
                    // Listeners receive the new value, and only on an actual change.
                    IsAllRayfinsChanged?.Invoke(this, value);
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsMultiInternal
        {
            get => isMultiInternal;
            set
            {
                // Even when the value is unchanged, every storage service is written and
                // IsAllRayfinsChanged is raised again with the current IsAllRayfins, so listeners
                // refresh after each assignment.
                Set(() => IsMultiInternal, ref isMultiInternal, value);
                Parallel.ForEach(storageServices, r => r.IsInternal = value);
                IsAllRayfinsChanged?.Invoke(this, IsAllRayfins);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsMultiJpeg
        {
            get => isMultiJpeg;
            set
            {
                // Only stores the flag; nothing is forwarded to the units.
                Set(() => IsMultiJpeg, ref isMultiJpeg, value);
                if (isMultiJpeg != value)
                {
                    isMultiJpeg = value;
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsMultiLampOn
        {
            get => isMultiLampOn;
            set
            {
                // The first parallel pass runs every started LED's lamp command and finishes
                // before the second pass writes LampIsOn directly, so the flags match the
                // requested value whatever the commands did.
                Set(() => IsMultiLampOn, ref isMultiLampOn, value);
                Parallel.ForEach(GetLEDVms(), r => r.SetLampCmd.Execute(value));
                Parallel.ForEach(GetLEDVms(), r => r.LampIsOn = value);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsMultiLaser
        {
            get => isMultiLaser;
            set
            {
                // Only stores the flag. ResetAsync derives it from the aux device selection.
                Set(() => IsMultiLaser, ref isMultiLaser, value);
                if (isMultiLaser != value)
                {
                    isMultiLaser = value;
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsMultiLaserOn
        {
            get => isMultiLaserOn;
            set
            {
                // Same two-pass shape as IsMultiLampOn, applied to the laser settings of started
                // units.
                Set(() => IsMultiLaserOn, ref isMultiLaserOn, value);
                Parallel.ForEach(GetLaserVms(), r => r.ToggleLaserCmd.Execute(value));
                Parallel.ForEach(GetLaserVms(), r => r.LaserIsOn = value);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsMultiLED
        {
            get => isMultiLED;
            set
            {
                // Only stores the flag. ResetAsync derives it from whether an LED-type aux device
                // is selected.
                Set(() => IsMultiLED, ref isMultiLED, value);
                if (isMultiLED != value)
                {
                    isMultiLED = value;
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsMultiStrobeEnabled
        {
            get => isMultiStrobeEnabled;
            set
            {
                // Runs each started LED's strobe command, then sets IsStrobeEnabled directly once
                // all commands have been issued.
                Set(() => IsMultiStrobeEnabled, ref isMultiStrobeEnabled, value);
                Parallel.ForEach(GetLEDVms(), r => r.SetStrobeCmd.Execute(value));
                Parallel.ForEach(GetLEDVms(), r => r.IsStrobeEnabled = value);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public int ISO
        {
            get => iso;
            set
            {
                // A change re-evaluates both ISO commands, whose bounds depend on the units' ISO.
                if (Set(() => ISO, ref iso, value))
                {
                    ISODownCmd.RaiseCanExecuteChanged();
                    ISOUpCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ISODownCmd
        {
            get
            {
                // Enabled while any started unit's ISO is above 50. The first unit whose ISO
                // dropped sets the expected value, which is pushed to the others and mirrored.
                return isoDownCmd ?? (isoDownCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ISO);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ISODownCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ISO < originalValue[r]);
                    if (r == null)
                        return;
                    int expectedValue = r.ISO;
                    await Task.WhenAll(rayfins.Where(r => r.ISO != expectedValue).Select(r => r.SetISOAsync(expectedValue)));
                    dispatcher.Invoke(() => ISO = Convert.ToInt32(expectedValue));
                }, () => GetStartedRayfins().Any(r => r.ISO > 50)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ISOUpCmd
        {
            get
            {
                // Enabled while any started unit's ISO is below 3200. The first unit whose ISO
                // rose is the reference.
                return isoUpCmd ?? (isoUpCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ISO);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ISOUpCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ISO > originalValue[r]);
                    if (r == null)
                        return;
                    int expectedValue = r.ISO;
                    await Task.WhenAll(rayfins.Where(r => r.ISO != expectedValue).Select(r => r.SetISOAsync(expectedValue)));
                    dispatcher.Invoke(() => ISO = Convert.ToInt32(expectedValue));
                }, () => GetStartedRayfins().Any(r => r.ISO < 3200)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ResetShutterLimitCmd
        {
            // There is no can-execute predicate, so the command is always enabled; the false
            // argument is MvvmLight's keepTargetAlive flag. Nothing is reconciled or mirrored
            // afterwards.
            get { return resetShutterLimitCmd ?? (resetShutterLimitCmd = new RelayCommand(() => Parallel.ForEach(GetStartedRayfins(), r => r.ResetShutterLimitCmd.Execute(null)), false)); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand<bool> SetExposureCmd
        {
            get
            {
                // The reference is the first unit whose IsManualExposure flipped. Lagging units
                // are sent the reference's mode. When e is true, the reference's shutter and ISO
                // are then written to every unit, shutter first and ISO 200 ms later.
                return setExposureCmd ?? (setExposureCmd = new RelayCommand<bool>(async (e) =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalShutterValues = rayfins.ToDictionary(r => r, r => r.ShutterSpeed);
                    var originalISOValues = rayfins.ToDictionary(r => r, r => r.ISO);
                    var originalExposureModeValues = rayfins.ToDictionary(r => r, r => r.IsManualExposure);
                    Parallel.ForEach(GetStartedRayfins(), r => r.SetExposureCmd.Execute(e));

                    await Task.Delay(200);

                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.IsManualExposure != originalExposureModeValues[r]);
                    if (r == null)
                    {
                        return;
                    }

                    bool expectedExposureModeValue = r.IsManualExposure;
                    // The lagging units run their command synchronously here and are not awaited
                    // before the shutter and ISO steps.
                    rayfins.Where(r => r.IsManualExposure != expectedExposureModeValue).ToList().ForEach(r => r.SetExposureCmd.Execute(expectedExposureModeValue));

                    // When e is false only the mode is aligned, and shutter and ISO are left as
                    // each unit reports them.
                    if (e)
                    {
                        long expectedShutterValue = r.ShutterSpeed;
                        int expectedISOValue = r.ISO;
                        // Every unit is written, including the reference and units already at that
                        // shutter value.
                        await Task.WhenAll(rayfins.Select(r => r.SetShutterAsync(expectedShutterValue)));
                        await Task.Delay(200);
                        await Task.WhenAll(rayfins.Select(r => r.SetISOAsync(expectedISOValue)));
                        dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(expectedShutterValue));
                        dispatcher.Invoke(() => ISO = Convert.ToInt32(expectedISOValue));
                    }
                }));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand<int> SetExposureValueCmd
        {
            get
            {
                // A change in either direction counts. If every unit already reads i, none
                // changes, so r is null and nothing is mirrored.
                return setExposureValueCmd ?? (setExposureValueCmd = new RelayCommand<int>(async (i) =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ExposureValue);
                    Parallel.ForEach(GetStartedRayfins(), r => r.SetExposureValueCmd.Execute(i));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ExposureValue != originalValue[r]);
                    if (r == null)
                        return;
                    float expectedValue = r.ExposureValue;
                    await Task.WhenAll(rayfins.Where(r => r.ExposureValue != expectedValue).Select(r => r.SetExposureValueAsync((int)expectedValue)));
                    dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(expectedValue));
                }));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand<bool> SetFocusCmd
        {
            get
            {
                // The reference is the first unit whose IsManualFocus flipped. Lagging units are
                // sent that mode. When the resulting mode is not manual, the reference's
                // FocusValue at dispatch time is mirrored.
                return setFocusCmd ?? (setFocusCmd = new RelayCommand<bool>(async (e) =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.IsManualFocus);
                    Parallel.ForEach(GetStartedRayfins(), r => r.SetFocusCmd.Execute(e));

                    await Task.Delay(200);

                    RayfinControlVM respondingRayfin = rayfins.FirstOrDefault(r => r.IsManualFocus != originalValue[r]);
                    if (respondingRayfin == null)
                    {
                        return;
                    }

                    bool expectedValue = respondingRayfin.IsManualFocus;
                    rayfins.Where(r => r.IsManualFocus != expectedValue).ToList().ForEach(r => r.SetFocusCmd.Execute(expectedValue));
                    if (!expectedValue)
                    {
                        dispatcher.Invoke(() => FocusValue = respondingRayfin.FocusValue);
                    }
                }));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand<bool> SetIsActiveCmd
        {
            // Setting true through this command starts ResetAsync by way of the IsActive change
            // handler.
            get { return setIsActiveCmd ?? (setIsActiveCmd = new RelayCommand<bool>((e) => IsActive = e, false)); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand<bool> SetLampCmd
        {
            get
            {
                // Reconciles LampIsOn across the LED settings of started units in the same way as
                // the camera commands, but leaves IsMultiLampOn unchanged.
                return setLampCmd ?? (setLampCmd = new RelayCommand<bool>(async (e) =>
                {
                    List<LEDSettingsVM> rayfins = GetLEDVms().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.LampIsOn);
                    Parallel.ForEach(rayfins, r => r.SetLampCmd.Execute(e));
                    await Task.Delay(200);
                    LEDSettingsVM r = rayfins.FirstOrDefault(r => r.LampIsOn != originalValue[r]);
                    if (r == null)
                        return;
                    bool expectedValue = r.LampIsOn;
                    rayfins.Where(r => r.LampIsOn != expectedValue).ToList().ForEach(r => r.SetLampCmd.Execute(expectedValue));
                }));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand<bool> SetMultiStorageCmd
        {
            get
            {
                // Maps the argument directly onto IsMultiInternal, which writes every storage
                // service and re-raises IsAllRayfinsChanged.
                return setMultiStorageCmd ?? (setMultiStorageCmd = new RelayCommand<bool>(async (f) =>
                {
                    if (f)
                    {
                        IsMultiInternal = true;
                    }
                    else
                    {
                        IsMultiInternal = false;
                    }
                }));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand SetShutterLimitCmd
        {
            // Always enabled. It forwards to each started unit without checking or mirroring the
            // results.
            get { return setShutterLimitCmd ?? (setShutterLimitCmd = new RelayCommand(() => Parallel.ForEach(GetStartedRayfins(), r => r.SetShutterLimitCmd.Execute(null)), false)); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand<bool> SetStrobeCmd
        {
            get
            {
                // Forwards the strobe state to each started LED without reconciling and without
                // updating IsMultiStrobeEnabled.
                return setStrobeCmd ?? (setStrobeCmd = new RelayCommand<bool>((e) => Parallel.ForEach(GetLEDVms(), r => r.SetStrobeCmd.Execute(e)), false));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ShutterDownCmd
        {
            get
            {
                // Down is detected as a rise in ShutterSpeed; the command is enabled while any
                // started unit's ShutterSpeed is below 33333333. The first unit that rose is the
                // reference.
                return shutterDownCmd ?? (shutterDownCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ShutterSpeed);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ShutterDownCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ShutterSpeed > originalValue[r]);
                    if (r == null)
                        return;
                    long expectedValue = r.ShutterSpeed;
                    await Task.WhenAll(rayfins.Where(r => r.ShutterSpeed != expectedValue).Select(r => r.SetShutterAsync(expectedValue)));
                    dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(expectedValue));
                }, () => GetStartedRayfins().Any(r => r.ShutterSpeed < 33333333)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ShutterLimitDownCmd
        {
            // Forwards to each started unit with no predicate and no reconciliation.
            get { return shutterLimitDownCmd ?? (shutterLimitDownCmd = new RelayCommand(() => Parallel.ForEach(GetStartedRayfins(), r => r.ShutterLimitDownCmd.Execute(null)), false)); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ShutterLimitUpCmd
        {
            // Forwards to each started unit with no predicate and no reconciliation.
            get { return shutterLimitUpCmd ?? (shutterLimitUpCmd = new RelayCommand(() => Parallel.ForEach(GetStartedRayfins(), r => r.ShutterLimitUpCmd.Execute(null)), false)); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public long ShutterSpeed
        {
            get => shutterSpeed;
            set
            {
                // A change re-evaluates both shutter commands, whose bounds depend on the units'
                // ShutterSpeed.
                if (Set(() => ShutterSpeed, ref shutterSpeed, value))
                {
                    ShutterDownCmd.RaiseCanExecuteChanged();
                    ShutterUpCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ShutterUpCmd
        {
            get
            {
                // Up is detected as a drop in ShutterSpeed; the command is enabled while any
                // started unit's ShutterSpeed is above 15385.
                return shutterUpCmd ?? (shutterUpCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ShutterSpeed);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ShutterUpCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ShutterSpeed < originalValue[r]);
                    if (r == null)
                        return;
                    long expectedValue = r.ShutterSpeed;
                    await Task.WhenAll(rayfins.Where(r => r.ShutterSpeed != expectedValue).Select(r => r.SetShutterAsync(expectedValue)));
                    dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(expectedValue));
                }, () => GetStartedRayfins().Any(r => r.ShutterSpeed > 15385)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand<bool> ToggleLaserCmd
        {
            get
            {
                // Takes the target state as its argument, applies it to each started laser, and
                // re-sends the first changed unit's state to any laser that differs.
                // IsMultiLaserOn is left unchanged.
                return toggleLaserCmd ?? (toggleLaserCmd = new RelayCommand<bool>(async (e) =>
                {
                    List<LaserSettingsVM> rayfins = GetLaserVms().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.LaserIsOn);
                    Parallel.ForEach(GetLaserVms(), r => r.ToggleLaserCmd.Execute(e));
                    await Task.Delay(200);
                    LaserSettingsVM r = rayfins.FirstOrDefault(r => r.LaserIsOn != originalValue[r]);
                    if (r == null)
                        return;
                    bool expectedValue = r.LaserIsOn;
                    rayfins.Where(r => r.LaserIsOn != expectedValue).ToList().ForEach(r => r.ToggleLaserCmd.Execute(expectedValue));
                }, false));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ZoomInCmd
        {
            get
            {
                // Enabled while any started unit is below its own MaxZoom. Example: units at 1 and
                // 1; one reads 2 after the wait, so the other is zoomed to 2 and ZoomValue becomes
                // 2, set without the dispatcher.
                return zoomInCmd ?? (zoomInCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ZoomValue);
                    Parallel.ForEach(GetStartedRayfins(), r => r.ZoomInCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ZoomValue > originalValue[r]);
                    if (r == null)
                        return;
                    int expectedValue = r.ZoomValue;
                    await Task.WhenAll(rayfins.Where(r => r.ZoomValue != expectedValue).Select(r => r.ZoomToAsync(expectedValue)));
                    ZoomValue = Convert.ToInt32(expectedValue);
                }, () => GetStartedRayfins().Any(r => r.ZoomValue < r.MaxZoom)));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public RelayCommand ZoomOutCmd
        {
            get
            {
                // Enabled while any started unit's ZoomValue is above 1. The first unit whose zoom
                // dropped is the reference.
                return zoomOutCmd ?? (zoomOutCmd = new RelayCommand(async () =>
                {
                    List<RayfinControlVM> rayfins = GetStartedRayfins().ToList();
                    var originalValue = rayfins.ToDictionary(r => r, r => r.ZoomValue);

                    Parallel.ForEach(GetStartedRayfins(), r => r.ZoomOutCmd.Execute(null));
                    await Task.Delay(200);
                    RayfinControlVM r = rayfins.FirstOrDefault(r => r.ZoomValue < originalValue[r]);
                    if (r == null)
                        return;
                    int expectedValue = r.ZoomValue;
                    await Task.WhenAll(rayfins.Where(r => r.ZoomValue != expectedValue).Select(r => r.ZoomToAsync(expectedValue)));
                    ZoomValue = Convert.ToInt32(expectedValue);
                }, () => GetStartedRayfins().Any(r => r.ZoomValue > 1)));
            }
        }

        /// <summary>
        /// Serialised because it has no JsonIgnore attribute. A change re-evaluates both zoom
        /// commands.
        /// </summary>
        public int ZoomValue
        {
            get => zoomValue;
            set
            {
                if (Set(() => ZoomValue, ref zoomValue, value))
                {
                    ZoomInCmd.RaiseCanExecuteChanged();
                    ZoomOutCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Raised by a real IsAllRayfins change and by every IsMultiInternal assignment.
        /// </summary>
        public event EventHandler<bool> IsAllRayfinsChanged;

        /// <summary>
        /// Copies IsActive from the clone; a clone that is not a MultiRayfinControlVM makes cloneVm
        /// null and the access throws. With exactly one input, IsActive is then forced off. If the
        /// copied value was true, the change handler has already started ResetAsync by then.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            var cloneVm = clone as MultiRayfinControlVM;
            IsActive = cloneVm.IsActive;
            if (inputs.Count() == 1)
            {
                IsActive = false;
            }
            return Task.CompletedTask;
        }

        public IEnumerable<int> GetStartedRayfinIDs()
        {
            // The sequence is lazy, so each enumeration re-queries which units are started.
            return GetStartedRayfins().Select(r => r.Id);
        }

        private IEnumerable<AuxDevicesVM> GetAux0Devices()
        {
            // The == true comparison keeps only inputs whose started state is exactly true.
            return rayfinControlServices.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.AuxDevicesVM0);
        }

        private IEnumerable<AuxDevicesVM> GetAux1Devices()
        {
            return rayfinControlServices.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.AuxDevicesVM1);
        }

        private IEnumerable<LaserSettingsVM> GetLaserVms()
        {
            // The same started filter as the other helpers, projected to each service's laser
            // settings.
            return rayfinControlServices.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.LaserSettings);
        }

        private IEnumerable<LEDSettingsVM> GetLEDVms()
        {
            return rayfinControlServices.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.LEDSettings);
        }

        private IEnumerable<RayfinControlVM> GetStartedRayfins()
        {
            // The started set is recomputed on every enumeration, so the commands take a list
            // snapshot before comparing values after their delay.
            return rayfinControlServices.Where(r => r != null && r.RayfinInput.IsStarted == true).Select(r => r.RayfinControl);
        }

        private void Input_IsStartedChanged(object sender, bool? e)
        {
            // Uses the same rule as ResetAsync. Example: started inputs of one RayfinRTSPInputVM
            // and one other type give false; only RayfinRTSPInputVM inputs, or none started, give
            // true.
            IsAllRayfins = !inputs.Where(r => r?.SelectedInput?.IsStarted == true).Any(r => r?.SelectedInput is not RayfinRTSPInputVM);
        }

        private bool IsLaserAuxDeviceSelected()
        {
            // True if any started unit's aux slot 0 or 1 has one of the three listed device names
            // selected.
            var aux0 = GetAux0Devices().Any(r => r.SelectedDevice.Name == "Laser" || r.SelectedDevice.Name == "TTLNMEASensor" || r.SelectedDevice.Name == "STRMultiSenseTTL");
            var aux1 = GetAux1Devices().Any(r => r.SelectedDevice.Name == "Laser" || r.SelectedDevice.Name == "TTLNMEASensor" || r.SelectedDevice.Name == "STRMultiSenseTTL");
            if (aux0 || aux1)
                return true;
            return false;
        }

        private bool IsLEDAuxDeviceSelected()
        {
            // True if any started unit's aux slot 0 or 1 has one of the two listed LED-type device
            // names selected.
            var aux0 = GetAux0Devices().ToList().Any(r => r.SelectedDevice.Name == "LED" || r.SelectedDevice.Name == "AquoreaMk3");
            var aux1 = GetAux1Devices().ToList().Any(r => r.SelectedDevice.Name == "LED" || r.SelectedDevice.Name == "AquoreaMk3");
            if (aux0 || aux1)
                return true;
            return false;
        }

        private async void MultiRayfinControlVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to true triggers the reset; setting IsActive to false does nothing
            // here.
            if (e.PropertyName == "IsActive" && IsActive)
            {
                await ResetAsync();
            }
        }

        /// <summary>
        /// Baselines the started units in a fixed order: group check, format, storage decision,
        /// video check, camera settings, mirroring into this object, storage alignment, aux flags,
        /// and finally lights and laser off.
        /// </summary>
        private async Task ResetAsync()
        {
            try
            {
                // Any exception while evaluating the inputs ends the reset at this point with no
                // further changes.
                IsAllRayfins = !inputs.Where(r => r?.SelectedInput?.IsStarted == true).Any(r => r?.SelectedInput is not RayfinRTSPInputVM);
            }
            catch
            {
                return;
            }

            // Lazy, so each later step re-queries which units are currently started.
            IEnumerable<RayfinControlVM> rayfins = GetStartedRayfins();
            // True only when no started unit reports a non-JPEG format; with no started units it
            // is true.
            IsMultiJpeg = !rayfins.Any(r => !r.IsJpeg);
            // With non-RayfinRTSPInputVM inputs started, internal storage is turned off, JPEG is
            // forced on the units, and the camera baseline is skipped.
            if (!IsAllRayfins)
            {
                IsMultiInternal = false;
                Parallel.ForEach(rayfins, r => r.SetJpegImageFormatCmd.Execute(true));
                return;
            }
            // If any started unit lacks video, only HasVideo is cleared and none of the baseline
            // settings are applied.
            if (rayfinControlServices.Any(r => r.RayfinInput.HasVideo == false && r.RayfinInput.IsStarted == true))
            {
                HasVideo = false;
                return;
            }
            HasVideo = true;
            // Each pass runs concurrently across units but completes before the next starts, so
            // zoom, exposure mode, shutter, ISO, exposure value and focus mode are applied in that
            // order.
            await Parallel.ForEachAsync(rayfins, async (r, _) => await r.ZoomToAsync(1));
            await Parallel.ForEachAsync(rayfins, async (r, _) => await r.SetExposureAsync(true));
            await Parallel.ForEachAsync(rayfins, async (r, _) => await r.SetShutterAsync(33333333));
            await Parallel.ForEachAsync(rayfins, async (r, _) => await r.SetISOAsync(200));
            await Parallel.ForEachAsync(rayfins, async (r, _) => await r.SetExposureValueAsync(0));
            await Parallel.ForEachAsync(rayfins, async (r, _) => await r.SetFocusAsync(false));

            // The first storage service is the reference for storage mode. First() throws if there
            // are none.
            var firstRayfinIsInternal =storageServices.First().IsInternal;

            // Mirrors the first started unit's values through the dispatcher, keeping the current
            // field value when no unit is started.
            dispatcher.Invoke(() => FocusValue = (float)(rayfins.FirstOrDefault()?.FocusValue ?? focusValue));
            dispatcher.Invoke(() => ExposureStops = rayfins.FirstOrDefault()?.ExposureStops ?? exposureStops);
            dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(rayfins.FirstOrDefault()?.ExposureValue ?? exposureValue));
            dispatcher.Invoke(() => ISO = Convert.ToInt32(rayfins.FirstOrDefault()?.ISO ?? iso));
            dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(rayfins.FirstOrDefault()?.ShutterSpeed ?? shutterSpeed));

            // Storage services that differ from the reference are switched to it. Then
            // IsMultiInternal writes IsInternal on all of them and raises IsAllRayfinsChanged.
            storageServices.Where(r => r.IsInternal !=firstRayfinIsInternal).ToList().ForEach(r => r.SetStorageCmd.Execute(firstRayfinIsInternal));
            IsMultiInternal =firstRayfinIsInternal;
            // Runs after storage has been aligned across the units.
            gridPathSourceVM.ApplySettings();
            // Both flags are recomputed from the current aux device selection of the started
            // units.
            IsMultiLED = IsLEDAuxDeviceSelected();
            IsMultiLaser = IsLaserAuxDeviceSelected();
            // These setters forward to every started LED and laser, so all lamps, strobes and
            // lasers are switched off, even when the stored flags were already false.
            IsMultiLampOn = false;
            IsMultiStrobeEnabled = false;
            IsMultiLaserOn = false;
        }
    }
}
