using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using MPLATFORMLib;
using SoldeNia.Standard.Enum;
using SoldeNia.WPF.Shared.Medialooks;
using static SymeBex.FenreRia.Extensions.MLive;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.Models;

public class MPLink : MFileClass, IFileClass, IPreviewInput, IStreamInput, IAudioInput
{
	private readonly MLiveClass liveClass;

	private bool? isStarted;

	public event EventHandler Connected;
	public event EventHandler Disconnected;
	public event EventHandler HardReset;
	public event EventHandler<bool?> IsStartedChanged;
	public event EventHandler<Size> ResolutionChanged;

	/// <summary>
	/// The file object plays the address; the live object takes its picture over an "mp://" link
	/// so it can be used as a live input.
	/// </summary>
	public MPLink()
	{
		liveClass = new MLiveClass();
		OnEvent += MPLink_OnEventSafe;
	}

	public bool HasSignal
	{
		get;
		private set;
	}

	/// <summary>
	/// Starts as null, and the event is raised only on a real change, on the thread that sets it,
	/// which is a pool thread inside StartAsync and StopAsync.
	/// </summary>
	public bool? IsStarted
	{
		get => isStarted;
		set
		{
			if (isStarted == value)
			{
				return;
			}

			isStarted = value;
			IsStartedChanged?.Invoke(this, isStarted);
		}
	}

	public string Parameters
	{
		get;
		private set;
	}

	public TransmissionTypes TransmissionType
	{
		get;
	}

	public string GetAddress()
	{
		FileNameGet(out var file);
		return file;
	}

	/// <summary>
	/// A value that is missing or not numeric yields 0.
	/// </summary>
	public double GetBuffer()
	{
		double.TryParse(PropsGet("file::buffer.video"), out double buffer);
		return buffer;
	}

	/// <summary>
	/// The four hardware probes run when enumeration starts. At most one Nvidia and one QuickSync
	/// entry are yielded before the final CPU, so a card with H.264-only Nvidia support and no
	/// QuickSync gives "Nvidia (H264 only)" then "CPU".
	/// </summary>
	public IEnumerable<string> GetFilteredDecoders()
	{
		var hasNvidia = DecoderHelper.CanNvidiaDecodeH264();
		var hasNvidiaHevc = DecoderHelper.CanNvidiaDecodeH265();
		var hasQuickSync = DecoderHelper.CanQuicksyncDecodeH264();
		var hasQuickSyncHevc = DecoderHelper.CanQuicksyncDecodeH265();

		if (hasNvidia && hasNvidiaHevc)
		{
			yield return "Nvidia";
		}
		else if (hasNvidia)
		{
			yield return "Nvidia (H264 only)";
		}

		if (hasQuickSync && hasQuickSyncHevc)
		{
			yield return "QuickSync";
		}
		else if (hasQuickSync)
		{
			yield return "QuickSync (H264 only)";
		}

		yield return "CPU";
	}

	public MFrame GetFrame()
	{
		ObjectFrameGet(out var frame, string.Empty);
		return frame;
	}

	public IMObject GetMObject()
	{
		return liveClass;
	}

	public string GetName()
	{
		ObjectNameGet(out var objectName);
		return objectName;
	}

	public Size GetResolution()
	{
		FormatVideoGet(eMFormatType.eMFT_Input, out var format, out _, out _);
		return new(format.nWidth, format.nHeight);
	}

	public void LockResolution(Size resolution)
	{
	}

	public string PropsGet(string propertyName)
	{
		PropsGet(propertyName, out var value);
		return value;
	}

	public void SetAudioDevice(string audioDevice, int gain)
	{
		liveClass?.SetAudioDevice(audioDevice, gain);
	}

	public void SetAudioGain(int gain)
	{
		liveClass?.SetAudioGain(gain);
	}

	/// <summary>
	/// Starts again on the address and properties of the last start.
	/// </summary>
	public Task StartAsync()
	{
		return StartAsync(GetAddress(), Parameters ?? string.Empty);
	}

	public Task StartAsync(string address)
	{
		return StartAsync(address, string.Empty);
	}

	public Task StartAsync(string address, string properties)
	{
		return Task.Run(() =>
		{
			var objectName = Guid.NewGuid().ToString();
			Parameters = properties;
			ObjectNameSet(objectName);
			FileNameSet(address, properties);
			FilePlayStart();
			PropsSet("network.buffer_min", "5");
			liveClass.PropsSet("object::stabilize_fps", "true");
			liveClass.PropsSet("object::no_signal.enabled", "false");
			liveClass.PropsSet("object::no_signal.max_wait_msec", "500");
			liveClass.DeviceSet("mplink", "mp://" + objectName, string.Empty);
			liveClass.ObjectStart(null);
			IsStarted = true;
		});
	}

	public Task StopAsync()
	{
		return Task.Run(() =>
		{
			FilePlayStop(0);
			ObjectClose();
			liveClass.ObjectClose();
			IsStarted = false;
		});
	}

	private async void MPLink_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam,
		object pEventObject)
	{
		switch (bsEventName)
		{
			case "start":
				Connected?.Invoke(this, EventArgs.Empty);
				break;

			case "connect":
				if (bsEventParam == "true")
				{
					Connected?.Invoke(this, EventArgs.Empty);
				}
				else
				{
					Disconnected?.Invoke(this, EventArgs.Empty);
				}

				break;
		}

		// The event object is released after every event, handled or not.
		MedialooksFrameConverter.ReleaseComObj(pEventObject);
	}
}
