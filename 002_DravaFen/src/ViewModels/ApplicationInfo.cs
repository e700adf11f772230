/*
 * Holds read-only facts about the application: its title, its version, a build time read from the
 * entry assembly's linker timestamp and the selected license as text. The values are captured
 * once, when the preferred constructor is given SKUVM and LicenseService.
 */
using System;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Unsorted;

namespace DravaFen.ViewModels;

[Obfuscation(Exclude = true)]
public class ApplicationInfo : ISetting, IId
{
    /// <summary>
    /// Sets only Id. The read-only detail properties keep their defaults, so a copy built from JSON
    /// carries no application details.
    /// </summary>
    [JsonConstructor()]
    public ApplicationInfo(int id)
    {
        Id = id;
    }

    [PreferredConstructor()]
    public ApplicationInfo(SKUVM skuVM, LicenseService licenseService) : this(0)
    {
        ApplicationTitle = skuVM.ApplicationTitle;
        Version = skuVM.Version.ToString();
        CompileDate = SystemCommandHelper.GetLinkerTime(Assembly.GetEntryAssembly(), null);
        // With no selected license, the details are an empty string rather than null.
        LicenseDetails = licenseService.SelectedLicense?.ToString() ?? string.Empty;
    }

    public string ApplicationTitle { get; }
    public DateTime CompileDate { get; }
    [PrimaryKey]
    public int Id { get; set; }
    public string LicenseDetails { get; }
    public string Version { get; }

    public async Task ApplySettingsAsync(object clone)
    {
    }
}
