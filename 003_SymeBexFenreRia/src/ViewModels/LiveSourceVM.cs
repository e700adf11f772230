/*
 * Backs one capture-card input. It lists the usable capture devices and, for the chosen device,
 * its inputs and de-duplicated video formats. It pushes each choice to the wrapped FenreRiaSource,
 * and starts or stops capture with the shared audio device and gain. Choices flow both ways: UI
 * commands call the Set methods, and the source's change events come back through the dispatcher
 * to the same methods, which return early when nothing changes. The device must be set before the
 * input and format, because setting a device clears both lists and an input change clears the
 * format. Every property change except one to Summary rebuilds Summary.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.Decklink;
using SymeBex.FenreRia.Enums;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using SoldeNia.WPF.Shared.Extensions;

namespace SymeBex.FenreRia.ViewModels
{
	[Obfuscation(Exclude = true)]
	public class LiveSourceVM :
		ObservableObject,
		IPreviewInputVM,
		ISetting,
		IId
	{
		/// <summary>
		/// Formats listed at first. Past this count the rest wait for GetMoreFormatsCmd: for 150
		/// unique formats, 100 are listed and the button shows.
		/// </summary>
		private const int FormatsLimit = 100;

		private readonly IReadOnlyAudioInputState audioInputState;

		/// <summary>
		/// Nullable because it mirrors the source's IsStartedChanged value. Only true counts as
		/// running in the checks below.
		/// </summary>
		private bool? isStarted = false;
		private readonly FenreRiaSource livesource;

		private RelayCommand getMoreFormatsCmd;
		private string resolution;
		private RelayCommand<string> setVideoDeviceCmd;
		private RelayCommand<string> setVideoFormatCmd;
		private RelayCommand<string> setVideoInputCmd;
		private bool showMoreFormatsButton;
		private RelayCommand startCmd;
		private RelayCommand<ICamera> startVideoDeviceCmd;
		private RelayCommand stopCmd;
		private string summary;
		private string videoDevice;
		private string videoFormat;
		private string videoInput;

		/// <summary>
		/// Used when settings are read back; no FenreRiaSource or audio state is set, so such an
		/// instance only carries values for ApplySettingsAsync.
		/// </summary>
		[JsonConstructor]
		public LiveSourceVM(int id)
		{
			this.Id = id;
		}

		[PreferredConstructor]
		public LiveSourceVM(int id, FenreRiaSource livesource, IDispatcher dispatcher, 
            IReadOnlyAudioInputState audioInputState) : this(id)
		{
			this.livesource = livesource ?? throw new ArgumentNullException(nameof(livesource));
			this.audioInputState = audioInputState;

			Icon = Application.Current.TryFindResource("Composite") as PathGeometry;

			// Source events are marshalled onto the dispatcher. With a null dispatcher they are
			// dropped.
			livesource.DeviceChanged += (_, e) =>
			{
				dispatcher?.Invoke(() => this.SetVideoDevice(e));
			};
			livesource.InputChanged += (_, e) =>
			{
				dispatcher?.Invoke(() => this.SetVideoInput(e));
			};
			livesource.FormatChanged += (_, e) =>
			{
				dispatcher?.Invoke(() => this.SetVideoFormat(e));
			};

			// A device is listed only if its name contains one of the valid capture-device
			// entries, ignoring case, and does not contain the fixed excluded substring.
			foreach (string devName in livesource.GetCaptureDevices())
			{
				if (ValidInputService.Instance.ValidCaptureDevices.Any(v => devName.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0) && 
                    !devName.ToLower().Contains("magewell"))
				{
					this.VideoDevices.Add(devName);
				}
			}

			livesource.IsStartedChanged += (_, e) => this.Input_IsStartedChanged(e);
			this.PropertyChanged += (_, e) => this.LiveSourceVM_PropertyChanged(e);
			this.audioInputState.GainChanged += this.AudioInputState_GainChanged;
		}

		public event EventHandler<bool?> IsStartedChanged;

		[JsonIgnore]
		public RelayCommand GetMoreFormatsCmd => this.getMoreFormatsCmd ?? (this.getMoreFormatsCmd = new RelayCommand(() =>
		{
			this.GetVideoFormats(false);
			this.ShowMoreFormatsButton = false;
		},
			false));

		[JsonIgnore]
		public PathGeometry Icon { get; }

		/// <summary>
		/// Also feeds the channel object name built in StartAsync.
		/// </summary>
		[PrimaryKey]
		public int Id { get; set; }

		[JsonIgnore]
		public string InputType => this.ToString();

		public bool? IsStarted
		{
			get => this.isStarted;
			set
			{
				// Set returns false when the value is unchanged, so listeners hear only real
				// transitions.
				if (this.Set(nameof(this.IsStarted), ref this.isStarted, value))
				{
					this.IsStartedChanged?.Invoke(this, value);
				}
			}
		}

		[JsonIgnore]
		public RelayCommand<string> SetVideoDeviceCmd => this.setVideoDeviceCmd ?? (this.setVideoDeviceCmd = new RelayCommand<string>(this.SetVideoDevice, false));

		[JsonIgnore]
		public RelayCommand<string> SetVideoFormatCmd => this.setVideoFormatCmd ?? (this.setVideoFormatCmd = new RelayCommand<string>(this.SetVideoFormat, false));

		[JsonIgnore]
		public RelayCommand<string> SetVideoInputCmd => this.setVideoInputCmd ?? (this.setVideoInputCmd = new RelayCommand<string>(this.SetVideoInput, false));

		[JsonIgnore]
		public bool ShowMoreFormatsButton
		{
			get => this.showMoreFormatsButton;
			set => base.Set(nameof(this.ShowMoreFormatsButton), ref this.showMoreFormatsButton, value);
		}

		[JsonIgnore]
		public RelayCommand StartCmd => this.startCmd ?? (this.startCmd = new RelayCommand(async () => await this.StartAsync().ConfigureAwait(false),
			() =>
			{
				// With a device that has inputs, starting needs a chosen input. Otherwise a chosen
				// format is needed only when formats exist, so with no inputs and no formats the
				// command can always run.
				if (!string.IsNullOrEmpty(this.VideoDevice) && this.VideoInputs.Any())
				{
					return !string.IsNullOrEmpty(this.VideoInput);
				}

				return this.VideoFormats.Any() ? !string.IsNullOrEmpty(this.VideoFormat) : true;
			},
			false));

		[JsonIgnore]
		public RelayCommand<ICamera> StartVideoDeviceCmd => this.startVideoDeviceCmd ?? (this.startVideoDeviceCmd = new RelayCommand<ICamera>(async c => await this.StartVideoDeviceAsync(c).ConfigureAwait(false), false));

		[JsonIgnore]
		public RelayCommand StopCmd => this.stopCmd ?? (this.stopCmd = new RelayCommand(async () => await this.StopAsync().ConfigureAwait(false), false));

		public string Summary
		{
			get => this.summary;
			private set => this.Set(nameof(this.Summary), ref this.summary, value);
		}

		[JsonIgnore]
		public ObservableCollection<string> VideoDevices { get; } = new ObservableCollection<string>();

		/// <summary>
		/// VideoDevice, VideoInput, VideoFormat, IsStarted, Summary and Id lack JsonIgnore, so they
		/// are what a saved copy carries into ApplySettingsAsync.
		/// </summary>
		public string VideoDevice
		{
			get => this.videoDevice;
			set => this.Set(nameof(this.VideoDevice), ref this.videoDevice, value);
		}

		[JsonIgnore]
		public ObservableCollection<string> VideoFormats { get; } = new ObservableCollection<string>();

		public string VideoFormat
		{
			get => this.videoFormat;
			set => this.Set(nameof(this.VideoFormat), ref this.videoFormat, value);
		}

		[JsonIgnore]
		public ObservableCollection<string> VideoInputs { get; } = new ObservableCollection<string>();

		public string VideoInput
		{
			get => this.videoInput;
			set => this.Set(nameof(this.VideoInput), ref this.videoInput, value);
		}

		/// <summary>
		/// Copies a saved instance's choices onto this live one in device, input, format order. The
		/// order matters because SetVideoInput clears VideoFormat and SetVideoFormat accepts only a
		/// format from the list the device filled. A saved IsStarted of true restarts capture.
		/// </summary>
		public async Task ApplySettingsAsync(LiveSourceVM item)
		{
			if (!string.IsNullOrEmpty(item.VideoDevice))
			{
				this.SetVideoDevice(item.VideoDevice);
			}

			if (!string.IsNullOrEmpty(item.VideoInput))
			{
				this.SetVideoInput(item.VideoInput);
			}

			if (!string.IsNullOrEmpty(item.VideoFormat))
			{
				this.SetVideoFormat(item.VideoFormat);
			}

			if (item.IsStarted == true)
			{
				await this.StartAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Settings plumbing passes an untyped clone, so anything other than a LiveSourceVM throws
		/// InvalidCastException here.
		/// </summary>
		public Task ApplySettingsAsync(object clone)
		{
			return this.ApplySettingsAsync((LiveSourceVM)clone);
		}

		/// <summary>
		/// Sets <see cref="VideoDevice"/> and initializes <see cref="VideoFormats"/>.
		/// </summary>
		/// <param name="device">A capture device combobox.</param>
		public void SetVideoDevice(string device)
		{
			if (this.VideoDevice == device)
			{
				return;
			}

			if (string.IsNullOrEmpty(device))
			{
				return;
			}

			// Both lists and both picks are emptied before the source is asked, so a failure below
			// leaves no entries from the previous device.
			this.VideoDevice = device;
			this.VideoInputs.Clear();
			this.VideoInput = null;
			this.VideoFormats.Clear();
			this.VideoFormat = null;

			// Any exception from the source is swallowed, and the lists keep whatever was filled
			// before it.
			try
			{
				this.livesource.DeviceSet(DeviceTypes.Video, device);
				this.GetVideoInputs();
				this.GetVideoFormats();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Sets <see cref="VideoFormat"/>
		/// </summary>
		/// <param name="format">format combobox</param>
		public void SetVideoFormat(string format)
		{
			// Only a format present in the current list is accepted.
			if (!this.VideoFormats.Contains(format))
			{
				return;
			}

			if (string.IsNullOrEmpty(format))
			{
				return;
			}

			if (this.VideoFormat == format)
			{
				return;
			}

			this.VideoFormat = format;
			this.livesource.FormatVideoSet(format);
		}

		public void SetVideoInput(string input)
		{
			// VideoFormat is cleared even when the input is empty or unchanged, so a format must
			// be chosen again after any call.
			this.VideoFormat = null;
			if (string.IsNullOrEmpty(input))
			{
				return;
			}

			if (this.VideoInput == input)
			{
				return;
			}

			this.VideoInput = input;
			this.livesource.InputSet(input);
		}

		[RemoteCommand("", dependsOn: false)]
		[Alias("StartVideoInput")]
		public async Task StartAsync()
		{
			// A running capture is stopped first, so the source starts anew.
			if (this.IsStarted == true)
			{
				await this.StopAsync().ConfigureAwait(false);
			}

			// The audio device and gain are passed only once the shared audio state is
			// initialized. Otherwise no audio device is set here.
			if (this.audioInputState.IsInitialized)
			{
				this.livesource.SetAudioDevice(this.audioInputState.DeviceName, this.audioInputState.Gain);
			}

			// The object name comes from Id: for example, Id 3 gives "Channel3".
			this.livesource.ObjectNameSet("Channel" + this.Id.ToString());
			await this.livesource.StartAsync().ConfigureAwait(false);
			// The chosen format is re-sent after starting, but only if it still appears in the
			// list.
			if (!string.IsNullOrEmpty(this.VideoFormat) && this.VideoFormats.Contains(this.VideoFormat))
			{
				this.livesource.FormatVideoSet(this.VideoFormat);
			}
		}

		public async Task StartVideoDeviceAsync(ICamera videoDevice)
		{
			if (this.IsStarted == true)
			{
				await this.StopAsync().ConfigureAwait(false);
			}

			this.SetVideoDevice(videoDevice.VideoDevice);
			await this.StartAsync().ConfigureAwait(false);
			// Picks the first format containing the camera's Format text, else the first one
			// listed. With formats A and B where only B contains it, B is chosen; if neither does,
			// A is chosen.
			if (this.VideoFormats.Any())
			{
				this.SetVideoFormat(this.VideoFormats.FirstOrDefault(v => v.Contains(videoDevice.Format)) ?? this.VideoFormats.First());
			}
		}

		[RemoteCommand("", dependsOn: false)]
		public async Task StopAsync()
		{
			await this.livesource.StopAsync().ConfigureAwait(false);

			try
			{
				// After stopping, the current device is set again on the source, and any error
				// from that is ignored.
				this.livesource.DeviceSet(DeviceTypes.Video, this.VideoDevice);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Also serves as InputType.
		/// </summary>
		public override string ToString()
		{
			return "Capture Card";
		}

		private void AudioInputState_GainChanged(object sender, int e)
		{
			// Gain changes reach the source only while it is running with initialized audio. A
			// stopped source gets the current gain at the next StartAsync.
			if (this.IsStarted == true)
			{
				if (this.audioInputState.IsInitialized)
				{
					this.livesource.SetAudioGain(e);
				}
			}
		}

		private void GetVideoFormats(bool truncate = true)
		{
			this.VideoFormats.Clear();
			this.VideoFormat = null;

			IEnumerable<string> formats = this.livesource.GetVideoFormats();

			List<string> uniqueFormats = new List<string>();
			// Keeps only entries holding width x height @ a decimal rate, one word character, a
			// space and more text. An entry is skipped when an already kept entry contains its
			// matched text, so repeats collapse to the first one.
			string pattern = @"\d+x\d+@\d+\.\d+\w .+";
			foreach (string format in formats)
			{
				System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(format, pattern);
				if (match.Success && !uniqueFormats.Any(f => f.Contains(match.Value)))
				{
					uniqueFormats.Add(format);
				}
			}

			// The button reflects the unique count before truncation, so it is true after a
			// truncated load of more than 100.
			this.ShowMoreFormatsButton = uniqueFormats.Count() > LiveSourceVM.FormatsLimit;

			if (truncate)
			{
				   uniqueFormats = uniqueFormats.Take(LiveSourceVM.FormatsLimit).ToList();
			}
			else
			{
				   uniqueFormats = uniqueFormats.ToList();
			}
			this.VideoFormats.AddRange(uniqueFormats);
		}

		private void GetVideoInputs()
		{
			this.VideoInputs.Clear();
			this.VideoInput = null;

			this.VideoInputs.AddRange(this.livesource.GetVideoInputs());

			// A single input named Default is selected automatically, which satisfies StartCmd's
			// input check without a user choice.
			if (this.VideoInputs.Count == 1 && this.VideoInputs.First() == "Default")
			{
				this.VideoInput = "Default";
			}
		}

		private void Input_IsStartedChanged(bool? e)
		{
			this.IsStarted = e;
			// The resolution is read from the source only when the state becomes true, and stored
			// as width x height: 1920 by 1080 gives "1920x1080".
			if (this.IsStarted == true)
			{
				System.Drawing.Size size = this.livesource.GetResolution();
				this.resolution = $"{size.Width}x{size.Height}";
			}
		}

		private void LiveSourceVM_PropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Skipping Summary stops the rebuild from triggering itself, since setting Summary
			// raises PropertyChanged again.
			if (e.PropertyName != nameof(this.Summary))
			{
				string res = $"Device: {this.VideoDevice}";
				res += $"\nVideoInput: {this.VideoInput}";
				res += $"\nVideoFormat: {this.VideoFormat}";

				this.Summary = res;
			}
		}
	}
}
