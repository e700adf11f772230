#pragma warning disable CA1416
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using DravaFen.Features.Rayfin;
using SoldeNia.WPF.Converters;
using SymeBex.FenreRia.Models;
using System.Globalization;

namespace DravaFen.Features.Grid;

/// <summary>
/// Provides video mixing of the started inputs into a grid layout and a toggleable preview of the result.
/// </summary>
/// <remarks>
/// <para>
/// The GridMixerService class uses a mixer (MMixerClass) to arrange the started
/// FenreRia preview sources into a grid. Row and column counts are calculated with the grid
/// converters, and each source is placed in its own cell.
/// </para>
/// <para>
/// The preview command toggles the mixed preview: when enabled, the sources are added to the
/// mixer; when disabled, all streams are removed again.
/// </para>
/// </remarks>
public class GridMixerService : ObservableObject
{
	private readonly IEnumerable<SoldeNiaPreview> inputs;
	private readonly MMixerClass mixer;
	private int columns;
	private RelayCommand previewCmd;
	private bool isPreviewing;
	private int rows;

	/// <summary>
	/// Initializes a new instance of the <see cref="GridMixerService"/> class with video input integration.
	/// Configures the mixer video format and starts the mixer.
	/// </summary>
	/// <param name="inputs">The collection of SoldeNiaPreview objects representing video sources to mix.</param>
	public GridMixerService(IEnumerable<SoldeNiaPreview> inputs)
	{
		this.inputs = inputs;
		this.mixer = new MMixerClass();

		// The current video format is read first so that only the format enum is changed and every
		// other property keeps its value.
		M_VID_PROPS videoFormat = default;
		int formatIndex = default;
		string formatName = default;
		this.mixer.FormatVideoGet((eMFormatType)0, ref videoFormat, ref formatIndex, ref formatName);

		videoFormat.eVideoFormat = (eMVideoFormat)13;

		this.mixer.FormatVideoSet((eMFormatType)1, ref videoFormat);
		// The mixer is started once here and never stopped in this class; previews only add or
		// remove streams on the running mixer.
		this.mixer.ObjectStart(null);
		this.mixer.FilePlayStart();
	}

	#region Properties

	/// <summary>
	/// Represents the converter used to calculate grid column counts based on the number of input video streams.
	/// </summary>
	private CountToColumns columnConverter = new();

	/// <summary>
	/// Gets the command that handles preview toggling of the mixing interface.
	/// </summary>
	/// <remarks>
	/// This command controls whether the mixed video stream is displayed. 
	/// When executed, it toggles the preview state between enabled and disabled.
	/// </remarks>
	/// <value>
	/// A RelayCommand instance that toggles preview state.
	/// </value>
	public RelayCommand PreviewCmd => this.previewCmd ??= new RelayCommand(this.Preview);

	/// <summary>
	/// Represents the converter used to calculate grid row counts based on the number of input video streams.
	/// </summary>
	private CountToRows rowConverter = new();

	#endregion

	/// <summary>
	/// Adds video streams from the started preview inputs to the mixer.
	/// Recalculates rows and columns and places every started input in its grid cell.
	/// </summary>
	public void AddVideosToMixer()
	{
		// Only inputs whose nullable IsStarted is true are placed; null counts as not started.
		var validSources = this.inputs
			.Where(p => p.IsStarted.GetValueOrDefault())
			.Select(p => p.GetSource())
			.ToArray();

		// Rows and columns both come from the started-source count, so the grid is sized for the
		// sources actually added.
		this.rows = (int)this.rowConverter.Convert(validSources.Count(), null, null, CultureInfo.InvariantCulture);
		this.columns = (int)this.columnConverter.Convert(validSources.Count(), null, null, CultureInfo.InvariantCulture);

		// Cells are added as children of the first element; when it is null, no streams or cells
		// are added at all.
		this.mixer.ElementsGetByIndex(0, out MElement rootElement);

		for (var i = 0; i < validSources.Count(); i++)
		{
			// Sources fill row by row. With 3 columns, index 4 lands at column 1, row 1.
			int column = i % this.columns;
			int row = (int)Math.Floor((double)i / this.columns);

			string streamId = $"stream_{i}";
			if (rootElement != null)
			{
				double width = 1d / this.columns;
				double height = 1d / this.rows;
				this.mixer.StreamsAdd(streamId, validSources[i], "live_src", string.Empty, out MItem item, 0);
				((IMElements)rootElement).ElementsAdd(string.Empty, "video", $"stream_id={streamId} w={width} h={height} x={width * (0.5 + column) - 0.5} y={0.5 + height * (-0.5 - row)} show=1", out MElement _, 0);
			}
		}
	}

	/// <summary>
	/// Toggles the mixed video preview between enabled and disabled states.
	/// Removes all video sources from the mixer when preview is disabled.
	/// </summary>
	public void Preview()
	{
		// The current state picks the action, and the flag is flipped afterwards, so the preview
		// enable call always receives the new state.
		if (this.isPreviewing)
		{
			this.RemoveVideosFromMixer();
		}
		else
		{
			this.AddVideosToMixer();
		}

		this.isPreviewing = !this.isPreviewing;
		this.mixer.PreviewEnable(string.Empty, 0, Convert.ToInt32(this.isPreviewing));
	}

	/// <summary>
	/// Removes all video sources from the mixer by removing the first stream until none are left.
	/// </summary>
	private void RemoveVideosFromMixer()
	{
		// The count is read again after each removal, and index 0 is always removed, so the loop
		// ends only when the mixer reports zero streams.
		this.mixer.StreamsGetCount(out int count);

		while (count > 0)
		{
			this.mixer.StreamsRemoveByIndex(0, 0, 0);
			this.mixer.StreamsGetCount(out count);
		}
	}
}
#pragma warning restore CA1416
