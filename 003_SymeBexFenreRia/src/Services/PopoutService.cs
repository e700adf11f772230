/*
 * Stores, as a persisted setting, whether the preview is popped out to full screen and on which
 * screen. The JSON constructor restores only the values. The preferred constructor, used for
 * injection, also links a preview view model whose full-screen changes keep both properties in
 * step.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.FenreRia.ViewModels;

namespace SymeBex.FenreRia.Services;

[Obfuscation(Exclude = true)]
public class PopoutService : ObservableObject, ISetting, IId
{
	private readonly PreviewVM? previewVm;
	private bool isPopoutEnabled;
	private string screenName = string.Empty;

	[JsonConstructor]
	public PopoutService(int id) => Id = id;

	[PreferredConstructor]
	public PopoutService(int id, PreviewVM previewVm)
	{
		Id = id;
		this.previewVm = previewVm;
		previewVm.IsFullScreenChanged += PreviewVm_IsFullScreenChanged;
	}

	[PrimaryKey]
	public int Id { get; set; }

	public bool IsPopoutEnabled
	{
		get => isPopoutEnabled;
		set => Set(ref isPopoutEnabled, value);
	}

	public string ScreenName
	{
		get => screenName;
		set => Set(ref screenName, value);
	}

	/// <summary>
	/// Needs the instance built with a PreviewVM; ScreenName is not copied and is only used to go
	/// full screen when the clone is enabled.
	/// </summary>
	public async Task ApplySettingsAsync(object clone)
	{
		var popoutService = (PopoutService)clone;
		IsPopoutEnabled = popoutService.IsPopoutEnabled;
		if (popoutService.IsPopoutEnabled)
		{
			previewVm.FullScreen(popoutService.ScreenName);
		}
	}

	private void PreviewVm_IsFullScreenChanged(object sender, bool e)
	{
		if (previewVm.IsStarted)
		{
			IsPopoutEnabled = e;
			ScreenName = previewVm.GetFullScreenDisplayName();
		}
		else
		{
			IsPopoutEnabled = false;
			ScreenName = string.Empty;
		}
	}
}
