/*
 * Hosts a custom-chrome main window. The constructor wires the system window commands and the
 * closing prompt. OnApplyTemplate reads named template parts to show the current version, asks the
 * update service whether a newer build exists, and picks which status icon and download command to
 * show. When a license is selected, its maintenance period scopes both the update check and the
 * download command; otherwise the unscoped check runs. A settings panel slides in from a button
 * and slides out when the window is clicked elsewhere, and that click also clears the grid
 * selection.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Helpers;
using DravaFen.Features.Grid;

namespace DravaFen;

public partial class DVROMainWindow : Window
{
    /// <summary>
    /// Width of the settings panel in pixels, and also the X offset that pushes it fully out of
    /// view. CloseSettings animates Translate.X to this value and treats reaching it as closed.
    /// </summary>
    private const int SettingsWidth = 500;

    /// <summary>
    /// Taken from the SKU version in OnApplyTemplate before any await. GetDisplayVersion reads it
    /// to decide whether to drop the fourth version segment.
    /// </summary>
    private DeploymentEnvironments currentEnvironment;

    public DVROMainWindow()
    {
        InitializeComponent();

        Closing += MainWindow_Closing;

        // These bindings let template buttons that raise SystemCommands act on this window. The
        // CanExecute handlers enable or disable those buttons according to ResizeMode.
        CommandBindings.Add(new(SystemCommands.CloseWindowCommand, OnCloseWindow));
        CommandBindings.Add(new(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
        CommandBindings.Add(new(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
        CommandBindings.Add(new(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
    }

    /// <summary>
    /// Template parts only exist once the template is applied, so all lookups happen here. The
    /// status text and icons are filled in only after the awaited update checks complete.
    /// </summary>
    public override async void OnApplyTemplate()
    {
        if (GetTemplateChild("TopBar") is System.Windows.Shapes.Rectangle topBar)
        {
            topBar.MouseLeftButtonDown += TopBar_MouseDown;
        }

        var version = GetTemplateChild("CurrentVersion") as TextBlock;

        var locator = FindResource("Locator") as ViewModelLocator;

        version.Text = "Current Version: v" + locator.SKUVM.DisplayVersion;

        this.currentEnvironment = locator.SKUVM.Version.Environment;

        var unknownVersionIcon = this.GetTemplateChild("UnknownVersionIcon") as Grid;
        var outdatedLicenseIcon = this.GetTemplateChild("OutdatedLicenseIcon") as Grid;
        var correctVersionIcon = this.GetTemplateChild("CorrectVersionIcon") as Grid;
        var latestVersion = GetTemplateChild("LatestVersion") as TextBlock;
        var updateButton = this.GetTemplateChild("UpdateButton") as Button;

        // The whole update-status block is skipped when the template has no UpdateButton.
        if (updateButton != null)
        {
            var updateService = SimpleIoc.Default.GetInstance<UpdateService>();
            var licenseService = SimpleIoc.Default.GetInstance<LicenseService>();
            // A null result means availability could not be determined, which leads to the
            // "Unknown" branch below.
            bool? isUpdateAvailable = null;
            bool? includePrerelease = null;
            string latestVersionStr = "Unknown";

            // Without a license, the check covers all releases; with one, the maintenance period
            // limits which releases count.
            if (licenseService.SelectedLicense == null)
            {
                isUpdateAvailable = await updateService.IsUpdateAvailableAsync();

                if (isUpdateAvailable != null)
                {
                    var currentLatestVersion = await updateService.GetLatestVersionAsync();
                    latestVersionStr = GetDisplayVersion(currentLatestVersion);
                }
            }
            else
            {
                isUpdateAvailable = await updateService.IsUpdateAvailableAsync(licenseService.SelectedLicense.MaintenancePeriod);

                if (isUpdateAvailable != null)
                {
                    var currentLatestVersion = await updateService.GetLatestVersionAsync(licenseService.SelectedLicense.MaintenancePeriod);
                    latestVersionStr = GetDisplayVersion(currentLatestVersion);
                }
            }

            // Three-way split on the nullable result: true offers the download, false runs a
            // second unscoped check, and null shows the unknown icon.
            if (isUpdateAvailable == true)
            {
                updateButton.Visibility = Visibility.Visible;

                // The command matches the check that was made: a licensed user gets the end-date
                // variant with the maintenance period as its parameter.
                if (licenseService.SelectedLicense == null)
                {
                    updateButton.Command = SimpleIoc.Default.GetInstance<UpdateService>().DownloadUpdateCmd;
                }
                else
                {
                    updateButton.Command = SimpleIoc.Default.GetInstance<UpdateService>().DownloadUpdateEndDateCmd;
                    updateButton.CommandParameter = licenseService.SelectedLicense.MaintenancePeriod;
                }

                latestVersion.Text = $"Latest Version: v{latestVersionStr}";
            }
            else
            {
                // Under a license, false only means no newer release within the maintenance
                // period. The call below repeats the check without the period; if that finds a
                // newer build, its version is shown with the outdated-license icon instead of a
                // download button.
                if (isUpdateAvailable == false)
                {
                    //Check for new updates that we can't check via licensing
                    includePrerelease = await updateService.IsUpdateAvailableAsync();

                    if (includePrerelease == true)
                    {
                        latestVersion.Text = $"Latest Version: v{GetDisplayVersion(await updateService.GetLatestVersionAsync())}";

                        outdatedLicenseIcon.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // latestVersionStr still holds the version fetched by the first check.
                        latestVersion.Text = $"Latest Version: v{latestVersionStr}";

                        correctVersionIcon.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // The first check returned null, so no latest version can be shown.
                    latestVersion.Text = "Latest Version: Unknown";

                    unknownVersionIcon.Visibility = Visibility.Visible;
                }
            }
        }

        if (GetTemplateChild("HelpButton") is Button helpButton)
        {
            helpButton.Click += (s,e) => {
                // The relative path resolves against the process's current directory.
                var manual = new FileInfo(@".\Documentation\" + locator.SKUVM.ManualFilename);

                if (manual.Exists)
                {
                    // If opening fails, the full path is shown so the user can open the file by
                    // hand. A missing file shows a contact message instead.
                    try { SystemCommandHelper.OpenWithDefaultProgram(manual.FullName); }
                    catch
                    {
                        SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog(
                            $"Unable to open manual, please try to open it manually by going to {manual.FullName}",
                            "Contoso");
                    }
                }
                else
                {
                    SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog(
                        $"Manual doesn't exist, please contact support@vendor.example",
                        "Contoso");
                }
            };
        }
    }

    /// <summary>
    /// Minimizing is allowed in every mode except NoResize, while maximize and restore need
    /// CanResize or CanResizeWithGrip. So a CanMinimize window can minimize but not maximize.
    /// </summary>
    private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = ResizeMode is not ResizeMode.NoResize;
    private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
    private void OnCloseWindow(object target, ExecutedRoutedEventArgs e) => SystemCommands.CloseWindow(this);
    private void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e) => SystemCommands.MaximizeWindow(this);
    private void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void OnRestoreWindow(object target, ExecutedRoutedEventArgs e) => SystemCommands.RestoreWindow(this);
    private void MainWindow_Closing(object sender, CancelEventArgs e)
    {
        // Exit code 0 is a normal close, and it is cancelled unless the user answers Yes. 1000 is
        // logged as a termination by the client hub, and any other code as a crash. Non-zero codes
        // never prompt.
        if (Environment.ExitCode == 0)
        {
            e.Cancel = SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog("Are you sure you want to quit?", "Contoso", MessageBoxButton.YesNo) != MessageBoxResult.Yes;

            if (e.Cancel == false)
            {
                EventLogService.WriteEntry($"Closed gracefully", EventLogEntryType.Information, 1);
            }
        }
        else if (Environment.ExitCode == 1000)
        {
            EventLogService.WriteEntry($"Application was terminated by the client hub", EventLogEntryType.Warning, 1);
        }
        else
        {
            EventLogService.WriteEntry($"Crashed with exit code {Environment.ExitCode}", EventLogEntryType.Error, 1);
        }
    }

    private void Open(string fileName)
    {
        // A missing file is ignored without any message.
        if (File.Exists(fileName))
        {
            Process.Start(fileName);
        }
    }

    private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled first so mouse-down handlers on parent elements do not also run for
        // title-bar presses.
        e.Handled = true;

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // DragMove returns only after the button is released, so the double-click toggle below
        // runs after any drag. The second press of a double-click has ClickCount 2.
        DragMove();

        if (e.ClickCount == 2)
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The panel is made visible before sliding Translate.X to 0, where it sits in view.
        Settings.Visibility = Visibility.Visible;
        Settings.Width = SettingsWidth;

        var animation = new DoubleAnimation { To = 0 };
        animation.Duration = TimeSpan.FromMilliseconds(250);
        animation.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut };

        this.Translate.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    private void CloseSettings()
    {
        // Closing is skipped while the pointer is over the panel, so clicks inside it keep it
        // open. It is also skipped once X already equals SettingsWidth, meaning the panel is
        // closed.
        if (!this.Settings.IsMouseOver && this.Translate.X != SettingsWidth)
        {
            var animation = new DoubleAnimation { To = SettingsWidth };
            animation.Duration = TimeSpan.FromMilliseconds(250);
            animation.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn };

            // Hidden is set only after the slide finishes, so the panel stays visible while it
            // animates out.
            animation.Completed += (s, e) => Settings.Visibility = Visibility.Hidden;

            this.Translate.BeginAnimation(TranslateTransform.XProperty, animation);
        }
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseSettings();

        // Any window click that reaches this handler clears the grid selection.
        GridModeComponent.DeselectAll();
    }

    /// <summary>
    /// Similar to version display helper
    /// We need to recognise 2+.x.x.x version format for external builds
    /// To do this we match and ignore the final segment version that is internal
    /// </summary>
    private string GetDisplayVersion(SoldeNiaVersion version)
    {
        // A null version becomes an empty string, which fails the regex and is returned as "".
        return GetDisplayVersion(version?.ToString() ?? string.Empty);
    }

    private string GetDisplayVersion(string version)
    {
        var pattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?";
        var match = Regex.Match(version, pattern);

        if (match.Success)
        {
            if (currentEnvironment == DeploymentEnvironments.StageSIRIUS)
            {
                return $"{match.Groups[1]}.{match.Groups[2]}.{match.Groups[3]}";
            }

            // On success, the whole match includes the optional fourth segment but drops any
            // trailing suffix.
            return match.Value ?? "";
        }

        return version;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Shell execution hands the URI to its registered handler rather than trying to run it as
        // an executable. Marking the event handled stops the Hyperlink from navigating on its own.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
