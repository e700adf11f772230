/*
 * Runs the start-up work for a desktop application. The constructor calls the MLProtect
 * initialisation and repeats it every hour, ends any running processes named after the application
 * title, and can launch a bundled RTSP server and check that it runs. OnStartup hooks two
 * unhandled-exception handlers that write to the event log. Application_Startup calls InitIoc,
 * which registers one settings object only after merging the other settings XML files into it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommonServiceLocator;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Helpers;

namespace DravaFen;

public partial class App : Application
{
    public App()
    {
        MLProtect.MLProtect.IntializeProtection();
        // The interval is in milliseconds, so one hour is 3,600,000. Elapsed runs on a thread-pool
        // thread, not the UI thread.
        System.Timers.Timer cancelLicenseTimer = new() { Interval = TimeSpan.FromHours(1).TotalMilliseconds };
        cancelLicenseTimer.Elapsed += (s, e) =>
        {
            MLProtect.MLProtect.IntializeProtection();
        };
        cancelLicenseTimer.Start();

        try
        {
            // The title is matched as written and with its spaces removed, so a title "A B" also
            // ends processes named "AB". A failure shows a message but start-up continues.
            SystemCommandHelper.KillAllProcesses(DravaFen.Services.SKUService.ApplicationTitle, false);
            SystemCommandHelper.KillAllProcesses(DravaFen.Services.SKUService.ApplicationTitle.Replace(" ", string.Empty), false);
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show("Another SoldeNia DVR+ process is running and could not be ended!\n" + ex.Message);
        }

        if (DravaFen.Services.SKUService.ShowRTSPOutput)
        {
            // BaseDirectory normally ends with a path separator, which lets the folder be joined
            // by plain concatenation.
            var utilitiesPath = AppDomain.CurrentDomain.BaseDirectory + "Utilities\\";
            var exePath = utilitiesPath + "rtsp-simple-server.exe";
            if (!File.Exists(exePath))
            {
                SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry("Could not find " + exePath, EventLogEntryType.Error, 1);
            }

            // The config path is wrapped in quotes so that a base directory containing spaces
            // reaches the server as one argument.
            if (!SoldeNia.Core.Desktop.Helpers.Processes.StartProcess(exePath, "\"" + utilitiesPath + "rtsp-simple-server.yml\"", true))
            {
                SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry("Could not start " + exePath, EventLogEntryType.Error, 1);
            }

            // The process is looked for right after the start call. If it is missing, the problem
            // is logged and shown, but start-up still goes on.
            if (!SystemCommandHelper.IsProcessRunning("rtsp-simple-server", true))
            {
                SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry("RTSP server process not detected. Is this application running without elevated privileges?", EventLogEntryType.Error, 1);
                MessageBox.Show("RTSP server process not detected.");
            }
        }
    }

    public string Title { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The handlers are attached before base.OnStartup, so exceptions raised during the
        // start-up events are logged as well.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;

        base.OnStartup(e);
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        InitIoc();
    }

    private void ConsolidateSettings(SubCXDoc settings, string path)
    {
        foreach (var file in Directory.GetFiles(path, "*.xml"))
        {
            // The settings file itself and files whose names contain "Overlay" (which keep their
            // own settings) are not merged.
            if (Path.GetFullPath(file) != settings.FileName && !file.Contains("Overlay") && !file.Contains("DVROverlay"))
            {
                var xOverlaySettings = new SubCXDoc(file, false);
                var xDocument = xOverlaySettings.LoadAll("SoldeNia");
                foreach (var xInfo in xDocument)
                {
                    // Each entry is written into the main settings by name, and the result of
                    // Update is ignored.
                    _ = settings.Update(xInfo.Name, xInfo.Value, null, true);
                }

                // The source file is deleted only after all of its entries are merged. A merged
                // file is therefore not read again on later runs, and one whose loading throws is
                // kept.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject.ToString() includes the stack trace. The fixed text covers a null
        // argument or a null exception object.
        var message = e?.ExceptionObject?.ToString() ?? "An unknown exception occurred.";
        SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry("AppDomain", "SoldeNia AppDomain Unhandled Exception:\n" + message, EventLogEntryType.Error, 1);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Only the message is logged, not the stack trace. Handled is left false, so WPF's default
        // handling still follows the logging.
        var message = e?.Exception?.Message ?? "An unknown exception occurred.";
        SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry("SoldeNia Dispatcher Unhandled Exception:\n" + message, EventLogEntryType.Error, 1);
    }

    private void InitIoc()
    {
        ServiceLocator.SetLocatorProvider(new ServiceLocatorProvider(() => SimpleIoc.Default));
        // This guard means the settings are merged and registered at most once, even if InitIoc
        // runs again.
        if (!SimpleIoc.Default.IsRegistered<ISettingsService>())
        {
            // The relative path resolves against the current working directory, not the
            // executable's folder.
            var settings = new SubCXDoc("Settings\\DravaFen.xml", false);
            ConsolidateSettings(settings, "Settings");

            // The factory returns the same instance each time, so every resolve shares one
            // settings object.
            SimpleIoc.Default.Register<ISettingsService>(() => settings);
        }
    }
}
