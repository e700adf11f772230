/*
 * View model for a camera's white balance. It holds red, green and blue gains, an auto/manual flag
 * and a selectable preset list, and mirrors changes to a REST endpoint through RestHelper. Gain
 * setters push the new value to the device, while nudge commands request one step up or down and
 * store the gain the device returns. Choosing a preset goes through SetWhiteBalancePresetsAsync,
 * which sends the mode and then reads the resulting gains back with GetChannels. ApplyStateAsync
 * takes state reported by the device and updates the selection, the mode flag and the gains,
 * marshalling the gain writes through the injected dispatcher.
 */
using CommunityToolkit.Mvvm.Messaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Icons;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    public class WhiteBalanceVM : ObservableObject
    {
        /// <summary>
        /// These bounds only drive the can-execute checks of the up/down commands; the setters and
        /// the Update*Cmd commands do not clamp values to them.
        /// </summary>
        private const int MaxGain = 3;
        private const int MinGain = 0;

        /// <summary>
        /// Starts the view model in manual mode until device state says otherwise.
        /// </summary>
        private static readonly bool DefaultWhiteBalance = false;

        private readonly IDispatcher dispatcher;
        private bool isAuto = DefaultWhiteBalance;
        private float b;
        private RelayCommand bDownCmd;
        private RelayCommand bUpCmd;
        private float g;
        private RelayCommand gDownCmd;
        private RelayCommand gUpCmd;
        private float r;
        private RelayCommand rDownCmd;
        private RestHelper restHelper;
        private RelayCommand rUpCmd;
        private string selectedWB;
        private RelayCommand toggleWhiteBalanceCmd;
        private RelayCommand<ComboBox> selectionChangedCmd;
        /// <summary>
        /// Built-in preset names; a selection that is not in this list and is not the "Add a custom
        /// preset" entry is treated as a custom preset.
        /// </summary>
        public List<string> OriginalWBPresetList { get; set; } = new List<string>
        {
            "Manual",
            "Aquorea LED",
            "Shallow Water",
            "CloudyDayLight",
            "DayLight",
            "Incandescent",
            "Shade",
            "Twilight",
            "Fluorescent",
            "Warm Fluorescent"
        };
        /// <summary>
        /// Display list in a fixed order: index 0 is the "Add a custom preset" entry, index 1 is
        /// "Manual", then the built-ins, then any custom names appended later. Several commands
        /// rely on index 1 being "Manual".
        /// </summary>
        public ObservableCollection<string> WhiteBalancePresets { get; set; } = new ObservableCollection<string>();

        public WhiteBalanceVM(RestHelper restHelper, IDispatcher dispatcher)
        {
            this.restHelper = restHelper;

            this.dispatcher = dispatcher;

            // The order of these adds sets the indexes the commands use, so a new built-in must go
            // after "Manual" and also be added to OriginalWBPresetList.
            WhiteBalancePresets.Add("Add a custom preset");
            WhiteBalancePresets.Add("Manual");
            WhiteBalancePresets.Add("Aquorea LED");
            WhiteBalancePresets.Add("Shallow Water");
            WhiteBalancePresets.Add("CloudyDayLight");
            WhiteBalancePresets.Add("DayLight");
            WhiteBalancePresets.Add("Incandescent");
            WhiteBalancePresets.Add("Shade");
            WhiteBalancePresets.Add("Twilight");
            WhiteBalancePresets.Add("Fluorescent");
            WhiteBalancePresets.Add("Warm Fluorescent");
        }

        /// <summary>
        /// Blue gain. A changed value is sent to the device immediately, and both blue nudge
        /// commands re-evaluate whether they can run.
        /// </summary>
        public float B
        {
            get => b;
            set
            {
                if (Set(ref b, value))
                {
                    // This request is not awaited, so the setter returns before the device
                    // answers. Values copied from device state or nudge replies are also echoed
                    // back to the device through this line.
                    restHelper.RestGetAsync($"whitebalance/bluechannel/{value.ToString(CultureInfo.InvariantCulture)}");
                    BUpCmd.RaiseCanExecuteChanged();
                    BDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand BDownCmd
        {
            // Enabled only while B is above MinGain. For example, at B = 0 the button is disabled
            // until the setter raises CanExecuteChanged for a higher value.
            get => bDownCmd ?? (bDownCmd = new RelayCommand(async () =>
            {
                // Nudging a gain while a built-in preset is selected moves the selection to
                // "Manual"; with a saved custom preset selected the gain edit is treated as editing that
                // custom preset, under its current name.
                if (OriginalWBPresetList.Contains(SelectedWB))
                {
                    // Index 1 is "Manual", so any built-in selection becomes Manual once a gain is
                    // adjusted by hand.
                    SelectedWB = WhiteBalancePresets[1];
                }
                else if (!OriginalWBPresetList.Contains(SelectedWB) && SelectedWB != WhiteBalancePresets[0])
                {
                    IsCustomPresetSelected = true;
                    SelectedName = SelectedWB;
                }
                // The device performs the step and returns the new gain. Assigning it through B
                // re-sends that value and refreshes both blue buttons.
                B = await restHelper.RestGetAsync<float>($"whitebalance/bluechannel/down");

            }, () => B > MinGain));
        }

        public RelayCommand BUpCmd
        {
            // Same preset handling as BDownCmd, but steps up and is enabled only while B is below
            // MaxGain (3).
            get => bUpCmd ?? (bUpCmd = new RelayCommand(async () =>
            {
                if (OriginalWBPresetList.Contains(SelectedWB))
                {
                    SelectedWB = WhiteBalancePresets[1];
                }
                else if (!OriginalWBPresetList.Contains(SelectedWB) && SelectedWB != WhiteBalancePresets[0])
                {
                    IsCustomPresetSelected = true;
                    SelectedName = SelectedWB;
                }
                B = await restHelper.RestGetAsync<float>($"whitebalance/bluechannel/up");

            }, () => B < MaxGain));
        }

        public float G
        {
            get => g;
            set
            {
                if (Set(ref g, value))
                {
                    restHelper.RestGetAsync($"whitebalance/greenchannel/{value.ToString(CultureInfo.InvariantCulture)}");
                    GUpCmd.RaiseCanExecuteChanged();
                    GDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand GDownCmd
        {
            // Green counterpart of BDownCmd, enabled while G is above MinGain.
            get => gDownCmd ?? (gDownCmd = new RelayCommand(async () =>
            {
                if (OriginalWBPresetList.Contains(SelectedWB))
                {
                    SelectedWB = WhiteBalancePresets[1];
                }
                else if (!OriginalWBPresetList.Contains(SelectedWB) && SelectedWB != WhiteBalancePresets[0])
                {
                    IsCustomPresetSelected = true;
                    SelectedName = SelectedWB;
                }
                G = await restHelper.RestGetAsync<float>($"whitebalance/greenchannel/down");

            }, () => G > MinGain));
        }

        private RelayCommand<float> updateRCmd;
        /// <summary>
        /// Sets the red channel from a slider-style value by scaling it by 0.03 and rounding to two
        /// decimals. For example, 15 gives 0.45 and 7 gives 0.21. The actual gain is then read back
        /// from the device rather than trusted.
        /// </summary>
        public RelayCommand<float> UpdateRCmd
        {
            get => updateRCmd ?? (updateRCmd = new RelayCommand<float>(async (s) =>
            {
                var offset = Math.Round((float)s * 0.03, 2);
                // The invariant culture keeps the decimal point as '.' in the URL whatever the UI
                // culture is.
                await restHelper.RestGetAsync<float>($"whitebalance/redchannel/{offset.ToString(CultureInfo.InvariantCulture)}");
                var red = await restHelper.RestGetAsync<float>($"whitebalance/redchannel");
                // Assigning the read-back value through R sends it to the device once more and
                // refreshes the red buttons.
                R = red;
            }));
        }
        private RelayCommand<float> updateBCmd;
        public RelayCommand<float> UpdateBCmd
        {
            // Blue counterpart of UpdateRCmd, with the same 0.03 scaling and read-back.
            get => updateBCmd ?? (updateBCmd = new RelayCommand<float>(async (s) =>
            {
                var offset = Math.Round((float)s * 0.03, 2);
                await restHelper.RestGetAsync<float>($"whitebalance/bluechannel/{offset.ToString(CultureInfo.InvariantCulture)}");
                var red = await restHelper.RestGetAsync<float>($"whitebalance/bluechannel");
                B = red;
            }));
        }

        private RelayCommand<float> updateGCmd; 
        public RelayCommand<float> UpdateGCmd
        {
            // Green counterpart of UpdateRCmd, with the same 0.03 scaling and read-back.
            get => updateGCmd ?? (updateGCmd = new RelayCommand<float>(async (s) =>
            {
                var offset = Math.Round((float)s * 0.03, 2);
                await restHelper.RestGetAsync<float>($"whitebalance/greenchannel/{offset.ToString(CultureInfo.InvariantCulture)}");
                var red = await restHelper.RestGetAsync<float>($"whitebalance/greenchannel");
                G = red;
            }));
        }

        public RelayCommand GUpCmd
        {
            // Green counterpart of BUpCmd, enabled while G is below MaxGain.
            get => gUpCmd ?? (gUpCmd = new RelayCommand(async () =>
            {
                if (OriginalWBPresetList.Contains(SelectedWB))
                {
                    SelectedWB = WhiteBalancePresets[1];
                }
                else if (!OriginalWBPresetList.Contains(SelectedWB) && SelectedWB != WhiteBalancePresets[0])
                {
                    IsCustomPresetSelected = true;
                    SelectedName = SelectedWB;
                }
                G = await restHelper.RestGetAsync<float>($"whitebalance/greenchannel/up");

            }, () => G < MaxGain));
        }

        /// <summary>
        /// Only this class changes the flag, through ToggleWhiteBalanceCmd and ApplyStateAsync.
        /// SetIsAutoAsync sends the mode request but leaves this flag untouched.
        /// </summary>
        public bool IsAuto
        {
            get => isAuto;
            private set => Set(ref isAuto, value);
        }

        /// <summary>
        /// Red gain, handled exactly like B: a change is pushed to the device without awaiting, and
        /// the red nudge buttons are re-evaluated.
        /// </summary>
        public float R
        {
            get => r;
            set
            {
                if (Set(ref r, value))
                {
                    restHelper.RestGetAsync($"whitebalance/redchannel/{value.ToString(CultureInfo.InvariantCulture)}");
                    RUpCmd.RaiseCanExecuteChanged();
                    RDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand RDownCmd
        {
            // Red counterpart of BDownCmd, enabled while R is above MinGain.
            get => rDownCmd ?? (rDownCmd = new RelayCommand(async () =>
            {
                if (OriginalWBPresetList.Contains(SelectedWB))
                {
                    SelectedWB = WhiteBalancePresets[1];
                }
                else if (!OriginalWBPresetList.Contains(SelectedWB) && SelectedWB != WhiteBalancePresets[0])
                {
                    IsCustomPresetSelected = true;
                    SelectedName = SelectedWB;
                }
                R = await restHelper.RestGetAsync<float>($"whitebalance/redchannel/down");

            }, () => R > MinGain));
        }

        public RelayCommand RUpCmd
        {
            // Red counterpart of BUpCmd, enabled while R is below MaxGain.
            get => rUpCmd ?? (rUpCmd = new RelayCommand(async () =>
            {
                if (OriginalWBPresetList.Contains(SelectedWB))
                {
                    SelectedWB = WhiteBalancePresets[1];
                }
                else if (!OriginalWBPresetList.Contains(SelectedWB) && SelectedWB != WhiteBalancePresets[0])
                {
                    IsCustomPresetSelected = true;
                    SelectedName = SelectedWB;
                }
                R = await restHelper.RestGetAsync<float>($"whitebalance/redchannel/up");

            }, () => R < MaxGain));
        }

        /// <summary>
        /// Refreshes the preset list from the device and applies the current selection when the
        /// combo box selection changes.
        /// </summary>
        public RelayCommand<ComboBox> SelectionChangedCmd
        {
            get => selectionChangedCmd ?? (selectionChangedCmd = new RelayCommand<ComboBox>(async (s) =>
            {
                // Changes that happen while the drop-down is closed, such as programmatic
                // assignments to SelectedWB, are ignored here.
                if (s == null || !s.IsDropDownOpen)
                {
                    return;
                }

                List<string> list = Enumerable.ToList(Enumerable.Empty<string>());
                try
                {
                    // If the list request fails, the handler returns without applying the
                    // selection, so a device error leaves the device mode unchanged.
                    list = await restHelper.RestGetAsync<List<string>>("whitebalance/list");
                }
                catch (Exception)
                {
                    return;
                }

                if (list != null)
                {
                    // Names are only added, never removed. A preset deleted on the device stays in
                    // the list until DeleteCustomPresetCommand removes it.
                    foreach (var item in list)
                    {
                        if (!WhiteBalancePresets.Contains(item))
                        {
                            WhiteBalancePresets.Add(item);
                        }
                    }
                }
                // In auto mode, picking a preset does not send anything to the device.
                if (!IsAuto)
                {
                    await SetWhiteBalancePresetsAsync(SelectedWB);
                }
            }));
        }

        public string SelectedWB
        {
            get => selectedWB;
            set => Set(ref selectedWB, value);
        }

        private string selectedName;
        public string SelectedName
        {
            get => selectedName;
            set => Set(ref selectedName, value);
        }

        /// <summary>
        /// Switches between auto and manual. Leaving auto also selects "Manual" and applies it,
        /// which reads the gains back.
        /// </summary>
        public RelayCommand ToggleWhiteBalanceCmd
        {
            get => toggleWhiteBalanceCmd ?? (toggleWhiteBalanceCmd = new RelayCommand(async () =>
            {
                if (IsAuto)
                {
                    await restHelper.RestGetAsync($"whitebalance/mode/manual");
                    SelectedWB = WhiteBalancePresets[1];
                    await SetWhiteBalancePresetsAsync(SelectedWB);
                }
                else
                {
                    await restHelper.RestGetAsync($"whitebalance/mode/auto");
                }
                // The flag flips only after the requests complete. If a request throws, IsAuto
                // keeps its old value.
                IsAuto = !IsAuto;
            }));
        }

        /// <summary>
        /// True while the user is naming or editing a custom preset. Save and Delete act only while
        /// it is set.
        /// </summary>
        private bool isCustomPresetSelected;
        public bool IsCustomPresetSelected
        {
            get => isCustomPresetSelected;
            set
            {
                Set(ref isCustomPresetSelected, value);
            }
        }

        private RelayCommand saveCustomPresetCommand;
        public RelayCommand SaveCustomPresetCommand
        {
            get => saveCustomPresetCommand ?? (saveCustomPresetCommand = new RelayCommand(async () =>
            {
                // The placeholder text that SetWhiteBalancePresetsAsync puts into SelectedName
                // counts as "no name entered yet".
                if (IsCustomPresetSelected && SelectedName != "Enter a custom preset")
                {
                    // The name is placed directly in the URL path, and the device stores the
                    // current gains under it.
                    await restHelper.RestGetAsync($"whitebalance/add/mode/{SelectedName}");
                    if (!WhiteBalancePresets.Contains(SelectedName))
                    {
                        WhiteBalancePresets.Add(SelectedName);
                    }
                    IsCustomPresetSelected = false;
                    // IndexOf finds the name just ensured above, so SelectedWB ends up equal to
                    // SelectedName. Applying it goes through the custom-preset branch of
                    // SetWhiteBalancePresetsAsync.
                    SelectedWB = WhiteBalancePresets[WhiteBalancePresets.IndexOf(SelectedName)];
                    await SetWhiteBalancePresetsAsync(SelectedWB);
                }

            }));
        }

        private RelayCommand deleteCustomPresetCommand;
        public RelayCommand DeleteCustomPresetCommand
        {
            // Deletes the named custom preset on the device and locally, then falls back to
            // "Manual" (index 1) and applies it.
            get => deleteCustomPresetCommand ?? (deleteCustomPresetCommand = new RelayCommand(async () =>
            {
                if (IsCustomPresetSelected && SelectedName != "Enter a custom preset")
                {
                    await restHelper.RestGetAsync($"whitebalance/delete/mode/{SelectedName}");
                    WhiteBalancePresets.Remove(SelectedName);
                    IsCustomPresetSelected = false;
                    SelectedWB = WhiteBalancePresets[1];
                    await SetWhiteBalancePresetsAsync(SelectedWB);
                }
            }));
        }

        private RelayCommand cancelCustomPresetCommand;
        public RelayCommand CancelCustomPresetCommand
        {
            // Leaves naming mode without any device request. Selection and gains stay as they are.
            get => cancelCustomPresetCommand ?? (cancelCustomPresetCommand = new RelayCommand(async () =>
            {
                IsCustomPresetSelected = false;
            }));
        }

        /// <summary>
        /// Reads the three current gains from the device and assigns them on the dispatcher. Every
        /// call waits one second before the request, so callers such as SetWhiteBalancePresetsAsync
        /// take at least that long.
        /// </summary>
        public async Task GetChannels()
        {
            try
            {
                await Task.Delay(1000);

                // The body is a JSON array holding the single section name, which asks the device
                // only for white balance values.
                var content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(new List<string> { "whitebalance" }));
                var response = await restHelper.RestPostAsync($"/state/partial", content);
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status returns silently, and the gains keep their previous
                    // values.
                    return;
                }

                var newState = new RayfinState(await response.Content.ReadFromJsonAsync<Dictionary<string, string>>());

                newState.TryGetValue<float>("whitebalance.RedChannel", out float r);
                newState.TryGetValue<float>("whitebalance.GreenChannel", out float g);
                newState.TryGetValue<float>("whitebalance.BlueChannel", out float b);

                // The assignments run through the dispatcher because the setters raise property
                // and CanExecuteChanged notifications. Each changed gain is also sent back to the
                // device.
                await dispatcher.Invoke(async () =>
                {
                    R = r;
                    G = g;
                    B = b;
                });

            }
            catch (Exception ex)
            {
                EventLogService.WriteEntry(
                    "WhiteBalanceVM",
                    "GetChannels",
                    "Error retrieving white balance channels: " + ex.Message,
                    System.Diagnostics.EventLogEntryType.Error, 1);
                return;
            }
        }

        /// <summary>
        /// Applies device-reported state. When initial is true, comma-separated preset names are
        /// merged into the list first. The reported mode is then matched to a preset, and the
        /// selection, IsAuto and gains are updated when the match differs from the current
        /// selection. In auto mode the gains are refreshed even if the selection is unchanged.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state, bool initial = false)
        {
            if (initial && state.TryGetValue<string>("whitebalance.Presets", out string presets))
            {
                // Items are split on ',' without trimming, so "Shade, Twilight" would add "
                // Twilight" with its leading space.
                var wbList = presets.Split(',').ToList();
                foreach (var item in wbList)
                {
                    if (!WhiteBalancePresets.Contains(item))
                    {
                        // A NotSupportedException from Add is swallowed, and only that item is
                        // skipped.
                        try
                        {
                            WhiteBalancePresets.Add(item);
                        }
                        catch (NotSupportedException)
                        {
                        }
                    }
                }
            }

            state.TryGetValue<string>("whitebalance.WhiteBalanceMode", out string mode);
            // State without a mode leaves everything unchanged, including the gains.
            if (string.IsNullOrEmpty(mode))
                return;

            var _wb = string.Empty;
            try
            {
                // A match ignores case and spaces. For example, a mode of shallowWater matches
                // "Shallow Water". A mode with no matching preset, such as auto, maps to "Manual".
                _wb = WhiteBalancePresets.FirstOrDefault(p => p.Equals(mode, StringComparison.InvariantCultureIgnoreCase) || p.Replace(" ", string.Empty).Equals(mode.Replace(" ", string.Empty), StringComparison.InvariantCultureIgnoreCase)) ?? "Manual";

            }
            catch (Exception)
            {
            }
            bool okToApply = false;
            // While the user has "Add a custom preset" selected, reported state does not change
            // the selection or the gains.
            if (SelectedWB != "Add a custom preset" && _wb != SelectedWB)
            {
                if(!string.IsNullOrEmpty(_wb))
                {
                    SelectedWB = _wb;
                }
                
                // The check is case-sensitive, so only the exact string auto sets IsAuto to true.
                if (mode == "auto")
                {
                    await dispatcher.Invoke(async () => IsAuto = true);
                }
                else
                {
                    IsAuto = false;
                }

                await ApplyChannelsAsync();
                okToApply = true;
            }


            // Covers an auto-mode report whose mapped preset already equals the selection, so the
            // gains still follow the device.
            if (IsAuto && !okToApply) 
            {
                await ApplyChannelsAsync();
            }

            // Local helper that copies the three gains from the given state onto the view model
            // through the dispatcher.
            async Task ApplyChannelsAsync()
            {
                state.TryGetValue<float>("whitebalance.RedChannel", out float red);
                state.TryGetValue<float>("whitebalance.GreenChannel", out float green);
                state.TryGetValue<float>("whitebalance.BlueChannel", out float blue);

                await dispatcher.Invoke(async () =>
                {
                    R = red;
                    G = green;
                    B = blue;
                });
            }
        }

        /// <summary>
        /// Only sends the mode request; IsAuto is not updated here.
        /// </summary>
        public async Task SetIsAutoAsync(bool isAuto)
        {
            await restHelper.RestGetAsync<string>($"whitebalance/mode/" + (isAuto ? "auto" : "manual"));
        }

        /// <summary>
        /// Sends the device mode for a preset name and then reads the gains back. Names not in
        /// WhiteBalancePresets are ignored entirely.
        /// </summary>
        public async Task SetWhiteBalancePresetsAsync(string selectedWB)
        {
            if (WhiteBalancePresets.Contains(selectedWB))
            {
                switch (selectedWB)
                {
                    // This entry starts naming a new custom preset: a placeholder name is set and
                    // the gains are refreshed, but no mode is sent.
                    case "Add a custom preset":
                        IsCustomPresetSelected = true;
                        SelectedName = "Enter a custom preset";
                        await GetChannels();
                        return;
                    case "Manual":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/manual");
                        break;
                    case "Aquorea LED":
                        IsCustomPresetSelected = false;
                        // Built-in display names map to fixed endpoint identifiers that differ in
                        // spacing and case. For example, "Aquorea LED" maps to aquorealed.
                        await restHelper.RestGetAsync($"whitebalance/mode/aquorealed");
                        break;
                    case "Shallow Water":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/shallowWater");
                        break;
                    case "CloudyDayLight":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/cloudyDayLight");
                        break;
                    case "DayLight":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/dayLight");
                        break;
                    case "Fluorescent":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/fluorescent");
                        break;
                    case "Incandescent":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/incandescent");
                        break;
                    case "Shade":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/shade");
                        break;
                    case "Twilight":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/twilight");
                        break;
                    case "Warm Fluorescent":
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/mode/warmFluorescent");
                        break;
                    // Any other listed name is a custom preset. The device first switches to
                    // custom mode, then to the named mode.
                    default:
                        IsCustomPresetSelected = false;
                        await restHelper.RestGetAsync($"whitebalance/custom");
                        await restHelper.RestGetAsync($"whitebalance/mode/{selectedWB}");
                        // This reads the SelectedWB property, not the selectedWB parameter, so the
                        // two match only when the caller passed the current selection.
                        SelectedName = SelectedWB;
                        break;
                }
                // Reached for every case except "Add a custom preset", so the displayed gains
                // reflect what the selected mode set on the device.
                await GetChannels();
            }
        }
    }
}
