using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using DravaFen.Services;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Versioning;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using SoldeNia.WPF.Infrastructure.Licensing;

namespace DravaFen.ViewModels
{
    /// <summary>
    /// Works out edition, channel count, layout, edge streaming rights, manual file and displayed
    /// version from licensing, command-line arguments and the entry assembly's version info.
    /// </summary>
    public class SKUVM : ObservableObject
    {
        public SKUVM(LicenseService licenseService)
        {
            string[] args = Environment.GetCommandLineArgs();

            if (SKUService.UseCodeMeter)
            {
                // With CodeMeter and no valid license, the constructor stops here at zero
                // channels. Layout, title, version and licenseService then stay at their initial
                // values.
                if (!licenseService.ValidLicenses.Any())
                {
                    NumberOfChannels = 0;
                    return;
                }
                // Picks the valid license with the most channels.
                licenseService.SelectLicense(licenseService.ValidLicenses.OrderBy(l => l.NumberOfChannels).Last());
                if (!SKUService.CodemeterProductCode.Contains(licenseService.SelectedLicense.ProductCode))
                {
                    string source = "Codemeter";
                    EventLogService.WriteEntry(source, $"Encountered a weird situation with licenses. Here are the valid licenses {string.Join("\n", licenseService.ValidLicenses.Select(l => l.ToString()))} \n...but the selected license is this:{licenseService.SelectedLicense}", EventLogEntryType.Error, 1);
                }
                // The channel count is never lower than SKUService.NumberOfInputs, whatever the
                // license allows.
                NumberOfChannels = Math.Max(SKUService.NumberOfInputs, licenseService.SelectedLicense.NumberOfChannels); // Temporary workaround for licencing issue
            }
            else
            {
                NumberOfChannels = SKUService.NumberOfInputs;
            }

            bool hasArgs = args.Length > 1;

            // Under CodeMeter, the launch counts as valid only when arguments are passed;
            // otherwise it is always valid.
            IsValidLaunchCode = !SKUService.UseCodeMeter || hasArgs;

            if (hasArgs)
            {
                int argNumberOfChannels = 1;
                // The first argument that parses as an integer caps the channel count, with a
                // floor of 1. With 4 channels, "2" gives 2, "0" gives 1 and "9" stays 4.
                if(args.FirstOrDefault(a => int.TryParse(a, out argNumberOfChannels)) is {})
                {
                    NumberOfChannels = Math.Min(NumberOfChannels, Math.Max(argNumberOfChannels, 1));
                }

                foreach (string s in args)
                {
                    // Matches arguments such as "verbosity=3" or "Verbosity=3" anywhere in the
                    // string; each match applies in turn, so the last one wins.
                    Match m = Regex.Match(s, @"[vV]erbosity=(\d+)");
                    if (m.Success && int.TryParse(m.Groups[1].Value, out int verbosity))
                    {
                        SoldeNia.WPF.Shared.EventLogs.EventLogService.SetVerbosity(verbosity);
                    }
                }
            }

            // A fallback for when licenses exist but none is selected: it logs the case and
            // selects the first valid license.
            if (SKUService.UseCodeMeter && licenseService.ValidLicenses.Any() && licenseService.SelectedLicense is null)
            {
                SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry("Codemeter", $"No License Selected\nValid Licenses Found:{licenseService.ValidLicenses.Count()}", EventLogEntryType.Error, 1);
                licenseService.SelectLicense(licenseService.ValidLicenses.First());
            }


            // A single channel gets the "SCI" layout, which also changes the title and manual file
            // below.
            Layout = NumberOfChannels == 1 ? "SCI" : "Priority";

            // Setting Application Space
            ApplicationTitle = SKUService.ApplicationTitle;
            if (ApplicationTitle.Contains("DVR+"))
            {
                ApplicationTitle = ApplicationTitle + (Layout == "SCI" ? " SCI" : string.Empty);
            }

            SoldeNia.WPF.Shared.EventLogs.EventLogService.SetSource(ApplicationTitle);

            if (SKUService.UseCodeMeter)
            {
                // Under CodeMeter, edge streaming needs ShowEdgeDefault and at least one valid
                // license that allows it. Null licenses count as not allowing it.
                AllowEdgeStreaming = SKUService.ShowEdgeDefault ? licenseService.ValidLicenses.Any(l => l?.AllowEdgeStreaming ?? false) : false;
            }
            else if (SKUService.RequiresStreamValidationOrEdgeLicense)
            {
                AllowEdgeStreaming = licenseService.HasValidEdgeLicense();
            }
            else
            {
                AllowEdgeStreaming = false;
            }


            if (SKUService.ApplicationAbbrev == "DVR+")
            {
                ManualFilename = Layout == "SCI" ? "SCI Manual.pdf" : SKUService.ManualFilename;
            }
            else
            {
                ManualFilename = SKUService.ManualFilename;
            }

            Match matchVersion = Regex.Match(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion, @"(?:.*\s)?v?(([0-9]+)\.([0-9]+)(?:\.([0-9]+))?(?:\.([0-9]+))?((?:[\s-]?)([a-zA-Z0-9\.]+))?)(\+([a-zA-Z0-9\.]+)(?:\.(\d+))?)?");
            // Stays "0" when the product version does not match the pattern.
            DisplayVersion = "0";
            if (matchVersion.Success)
            {
                SoldeNiaVersion.TryParse(matchVersion.Groups[1].Value, out SoldeNiaVersion version);

                Version = version;
                if (version.Environment == DeploymentEnvironments.Release)
                {
                    DisplayVersion = $"{matchVersion.Groups[2]}.{matchVersion.Groups[3]}.{matchVersion.Groups[4]}";
                }
                else
                {
                    DisplayVersion = $"{matchVersion.Groups[2]}.{matchVersion.Groups[3]}.{matchVersion.Groups[4]}.{matchVersion.Groups[5]}";
                    if (version.Environment == DeploymentEnvironments.Beta)
                        ApplicationTitle += " (Beta)";
                }
            }
            // Uses the title after any " (Beta)" suffix, together with the parsed version.
            ApplicationIdentity = $"{ApplicationTitle}-{Version}";
            this.licenseService = licenseService;
        }

        public bool HasValidEdgeLicense(params IEnumerable<uint> productCodes)
        {
            return new LicenseService(trackLicenseTask: true, productCodes).HasValidEdgeLicense();
        }

        /// <summary>
        /// Accepts a ten-character word, optionally followed by ",N". IsValidLaunchCode becomes
        /// true only when the word equals the fixed code compared below; N is returned, or 0 when
        /// it is absent or not numeric.
        /// </summary>
        private int EvaluateLaunchCode(string arg)
        {
            IsValidLaunchCode = false;
            if (string.IsNullOrEmpty(arg))
            {
                return 0;
            }

            Match codeMatch = Regex.Match(arg, @"(\w+)(?:,(\d+))?");

            if (!codeMatch.Success || codeMatch.Groups[1].Value.Length != 10)
            {
                return 0;
            }

            if (codeMatch.Groups[1].Value[0] == 'A' && codeMatch.Groups[1].Value[1] == 'l' && codeMatch.Groups[1].Value[2] == 'e' && codeMatch.Groups[1].Value[3] == 'x' && codeMatch.Groups[1].Value[4] == 'S' && codeMatch.Groups[1].Value[5] == 'a' && codeMatch.Groups[1].Value[6] == 'm' && codeMatch.Groups[1].Value[7] == 'p' && codeMatch.Groups[1].Value[8] == 'l' && codeMatch.Groups[1].Value[9] == 'e')
            {
                IsValidLaunchCode = true;
                if (int.TryParse(codeMatch.Groups[2].Value, out int programs))
                {
                    return programs;
                }

                return 0;
            }
            return 0;
        }

        private bool allowEdgeStreaming;

        public bool AllowEdgeStreaming
        {
            get => allowEdgeStreaming;
            set { Set(() => AllowEdgeStreaming, ref allowEdgeStreaming, value); }
        }

        private bool isValidLaunchCode;

        public bool IsValidLaunchCode
        {
            get => isValidLaunchCode;
            set { Set(() => IsValidLaunchCode, ref isValidLaunchCode, value); }
        }

        private string applicationTitle = "SoldeNia";

        public string ApplicationTitle
        {
            get => applicationTitle;
            set { Set(() => ApplicationTitle, ref applicationTitle, value); }
        }

        private string applicationIdentity;

        public string ApplicationIdentity
        {
            get => applicationIdentity;
            set { Set(() => ApplicationIdentity, ref applicationIdentity, value); }
        }

        private string displayVersion;

        public string DisplayVersion
        {
            get => displayVersion;
            private set { Set(() => DisplayVersion, ref displayVersion, value); }
        }

        private string layout;

        public string Layout
        {
            get => layout;
            set { Set(() => Layout, ref layout, value); }
        }

        private string manualFilename;

        public string ManualFilename
        {
            get => manualFilename;
            private set { Set(() => ManualFilename, ref manualFilename, value); }
        }

        private int numberOfChannels;

        public int NumberOfChannels
        {
            get => numberOfChannels;
            set { Set(() => NumberOfChannels, ref numberOfChannels, value); }
        }

        private readonly LicenseService licenseService;

        private SoldeNiaVersion version = new SoldeNiaVersion();

        public SoldeNiaVersion Version
        {
            get => version;
            private set { Set(() => Version, ref version, value); }
        }
    }
}
