/*
 * Runs a main window with custom chrome. It maps the system caption commands to window actions
 * and, once the template is applied, fills the template's version area from the update and license
 * services. It also slides a settings panel in and out with a translate animation. OnApplyTemplate
 * stores the deployment environment before it formats any version, and GetDisplayVersion reads
 * that field to decide how many version parts to show. When the window closes, it asks for
 * confirmation only on a zero exit code and writes an event-log entry describing how the app
 * ended.
 */
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Helpers;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace DravaFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Width of the panel in pixels, and also the X offset at which the panel counts as fully
        /// slid out of view; CloseSettings compares Translate.X against it.
        /// </summary>
        private const int SettingsWidth = 500;
        /// <summary>
        /// Set in OnApplyTemplate from the SKU view model's version before any GetDisplayVersion
        /// call in this class, which uses it to pick the version format.
        /// </summary>
        private SoldeNia.WPF.Infrastructure.Communication.DeploymentEnvironments currentEnvironment;

        public MainWindow()
        {
            InitializeComponent();
            Closing += MainWindow_Closing;

            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            // Maximize and restore share OnCanResizeWindow, so both are disabled unless the window
            // is resizable; minimize uses the looser OnCanMinimizeWindow check.
            CommandBindings.Add(new CommandBinding(
                SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            CommandBindings.Add(new CommandBinding(
                SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(
                SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
        }

        public override async void OnApplyTemplate()
        {
            var topBar = GetTemplateChild("TopBar") as Rectangle;
            if (topBar != null) topBar.MouseLeftButtonDown += TopBar_MouseDown;
            var versionText = GetTemplateChild("CurrentVersion") as TextBlock;
            ViewModelLocator locator = FindResource("Locator") as ViewModelLocator;
            currentEnvironment = locator!.SKUVM.Version!.Environment;
            versionText!.Text = "Current Version: v" + locator.SKUVM.DisplayVersion;

            var unknown = GetTemplateChild("UnknownVersionIcon") as Grid;
            var outdated = GetTemplateChild("OutdatedLicenseIcon") as Grid;
            var correct = GetTemplateChild("CorrectVersionIcon") as Grid;
            var latestVersion = GetTemplateChild("LatestVersion") as TextBlock;
            var update = GetTemplateChild("UpdateButton") as Button;
            if (update != null)
            {
                var updateService = SimpleIoc.Default.GetInstance<UpdateService>();
                var licenseService = SimpleIoc.Default.GetInstance<LicenseService>();

                // Stays null when availability cannot be determined, which leads to the "Unknown"
                // branch below; the latest version string is only fetched once availability is
                // known.
                bool? isUpdateAvailable = null;
                string latestVersionStr = "Unknown";

                // Get latest update information
                if (licenseService.SelectedLicense is null)
                {
                    // Without a selected license, both queries are unrestricted; with one, both
                    // take the license's maintenance period, so "available" means available within
                    // that period.
                    isUpdateAvailable = await updateService.IsUpdateAvailableAsync();
                    if(isUpdateAvailable is not null) latestVersionStr = GetDisplayVersion(await updateService.GetLatestVersionAsync());
                }
                else
                {
                    isUpdateAvailable = await updateService.IsUpdateAvailableAsync(licenseService.SelectedLicense.MaintenancePeriod);
                    if(isUpdateAvailable is not null) latestVersionStr = GetDisplayVersion(await updateService.GetLatestVersionAsync(licenseService.SelectedLicense.MaintenancePeriod));
                }

                // Set display based on update information
                if (isUpdateAvailable is true)
                {
                    update.Visibility = Visibility.Visible;
                    // The download command matches the query used above: the plain command without
                    // a license, or the end-date command with the maintenance period as its
                    // parameter.
                    if (licenseService.SelectedLicense is null)
                    {
                        update.Command = SimpleIoc.Default.GetInstance<UpdateService>().DownloadUpdateCmd;
                    }
                    else
                    {
                        update.Command = SimpleIoc.Default.GetInstance<UpdateService>().DownloadUpdateEndDateCmd;
                        update.CommandParameter = licenseService.SelectedLicense.MaintenancePeriod;
                    }
                    latestVersion!.Text = "Latest Version: v" + latestVersionStr;
                }
                else if (isUpdateAvailable is false)
                {
                    // A second, unrestricted check separates two cases: a newer release outside
                    // the license's period, which shows the outdated-license icon and that
                    // release's version, and a fully current install, which shows the
                    // correct-version icon. When no license is selected, this repeats the
                    // unrestricted query made above.
                    if(await updateService.IsUpdateAvailableAsync() is true)
                    {
                        latestVersion!.Text = "Latest Version: v" + GetDisplayVersion(await updateService.GetLatestVersionAsync());
                        outdated!.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        latestVersion!.Text = "Latest Version: v" + latestVersionStr;
                        correct!.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // Reached when the update query returned null, so no version is shown and the
                    // unknown icon is displayed.
                    latestVersion!.Text = "Latest Version: Unknown";
                    unknown!.Visibility = Visibility.Visible;
                }
            }

            var manual = GetTemplateChild("HelpButton") as Button;
            if (manual != null)
            {
                manual.Click += (s, e) =>
                {
                    // The relative path resolves against the process's current working directory,
                    // not necessarily the executable's folder.
                    var f = new FileInfo(@".\Documentation\" + locator.SKUVM.ManualFilename);
                    if (f.Exists)
                    {
                        try
                        {
                            SystemCommandHelper.OpenWithDefaultProgram(f.FullName);
                        }
                        catch
                        {
                            // Any exception from the default-program launch ends up here, and the
                            // dialog gives the full path so the user can open the file by hand.
                            SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog("Unable to open manual, please try to open it manually by going to " + f.FullName, "SoldeNia", MessageBoxButton.OK);
                        }
                    }
                    else
                    {
                        SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog("Manual doesn't exist, please contact support@vendor.example", "SoldeNia", MessageBoxButton.OK);
                    }
                };
            }
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // Minimize is allowed for every resize mode except NoResize, so CanMinimize windows
            // can still be minimized.
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
        }

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute =
                (ResizeMode == ResizeMode.CanResize) || (ResizeMode == ResizeMode.CanResizeWithGrip);
        }

        private void OnCloseWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void OnRestoreWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Exit code 0 is a normal user close: Cancel is set unless the answer is Yes, and the
            // log entry is written only when the close proceeds. Exit code 1000 is logged as a
            // warning with no prompt. Any other code is logged as an error, so exit code 3 writes
            // "Crashed with exit code 3".
            if(Environment.ExitCode == 0)
            {
                e.Cancel = SimpleIoc.Default.GetInstance<IDialogService>().ShowDialog("Are you sure you want to quit?", "SoldeNia", MessageBoxButton.YesNo) != MessageBoxResult.Yes;
                if(!e.Cancel)
                {
                    EventLogService.WriteEntry("Closed gracefully", EventLogEntryType.Information, 1);
                }
            }
            else if (Environment.ExitCode == 1000)
            {
                EventLogService.WriteEntry("Application was terminated by the client hub", EventLogEntryType.Warning, 1);
            }
            else
            {
                EventLogService.WriteEntry($"Crashed with exit code {Environment.ExitCode}", EventLogEntryType.Error, 1);
            }
        }

        private void Open(string fileName)
        {
            if (File.Exists(fileName))
            {
                Process.Start(fileName);
            }
        }

        private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it from bubbling further to ancestor mouse-down
            // handlers.
            e.Handled = true;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // DragMove runs until the button is released, so the double-click check below happens
            // after any drag; a double click toggles between Normal and Maximized.
            DragMove();
            if (e.ClickCount == 2)
                if (WindowState == WindowState.Normal)
                    WindowState = WindowState.Maximized;
                else
                    WindowState = WindowState.Normal;
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The width is restored and X is animated to 0, sliding the panel into view over 250
            // ms from wherever the translation currently sits.
            Settings.Visibility = Visibility.Visible;
            Settings.Width = SettingsWidth;
            var a = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(250) };
            Translate.BeginAnimation(TranslateTransform.XProperty, a);
        }

        private void CloseSettings()
        {
            // The panel only closes when the mouse is outside it and it isn't already at the
            // slid-out offset. This keeps clicks inside the panel from closing it and stops
            // repeated clicks from restarting the animation.
            if (!Settings.IsMouseOver && Translate.X != SettingsWidth)
            {
                var a = new DoubleAnimation { To = SettingsWidth, Duration = TimeSpan.FromMilliseconds(250) };
                a.Completed += (s, e) =>
                {
                    // The panel is hidden only after the slide finishes, so it stays visible while
                    // it moves out.
                    Settings.Visibility = Visibility.Hidden;
                };
                Translate.BeginAnimation(TranslateTransform.XProperty, a);
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse press that reaches the window tries to dismiss the settings panel.
            CloseSettings();
        }

        private string GetDisplayVersion(SoldeNiaVersion? version)
        {
            // A null version becomes an empty string, which fails the regex and is returned as an
            // empty display string.
            return GetDisplayVersion(version?.ToString() ?? string.Empty);
        }

        private string GetDisplayVersion(string version)
        {
            string patternFull = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?"; // Capture numbers only

            // Regex.Match takes the first match anywhere in the string, so any leading or trailing
            // text such as a prefix or suffix is dropped.
            Match matchFull = Regex.Match(version, patternFull);

            if (matchFull.Success)
            {
                // Custom version format for points separator
                if (this.currentEnvironment == DeploymentEnvironments.UATStore)
                {
                    return $"{matchFull.Groups[1]}.{matchFull.Groups[2]}.{matchFull.Groups[3]}";
                }
                else
                {
                    return matchFull.Value ?? "";
                }
            }
            else
            {
                return version;
            }
        }
    }
}
