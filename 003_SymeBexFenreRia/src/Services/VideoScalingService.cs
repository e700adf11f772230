using System.Drawing;
using System.Runtime.InteropServices;
using MPLATFORMLib;
using SymeBex.FenreRia.Models;
using SoldeNia.WPF.Shared.Medialooks;

namespace SymeBex.FenreRia.Services;

public class VideoScalingService
{
	public static string Auto = "Auto";

	public PreviewPlaylist GetScaledSource(IMObject o, Size resolution)
	{
		return GetScaledSource(o, resolution, 0);
	}

	public PreviewPlaylist GetScaledSource(IMObject o, double framerate)
	{
		return GetScaledSource(o, new(), framerate);
	}

	public PreviewPlaylist GetScaledSource(IMObject o, Size resolution, double framerate)
	{
		var source = new PreviewPlaylist();
		o.ObjectNameGet(out var objectName);
		var index = 0;
		source.PlaylistAdd(null, "mp://" + objectName, "copy", ref index, out MItem item);

		if (item != null)
		{
			// The playlist item returned here is a COM object that is not kept, so it is released
			// at once.
			MedialooksFrameConverter.ReleaseComObj(item);
		}

		source.FormatVideoGet(eMFormatType.eMFT_Output, out var videoProperties, out _, out _);
		// An empty Size or a zero rate keeps the source's own value, so GetScaledSource(o, 25.0)
		// changes only the rate.
		if (resolution != new Size())
		{
			videoProperties.nWidth = resolution.Width;
			videoProperties.nHeight = resolution.Height;
		}

		if (framerate != 0)
		{
			videoProperties.dblRate = framerate;
		}

		source.FormatVideoSet(eMFormatType.eMFT_Output, ref videoProperties);
		source.FilePlayStart();

		return source;
	}
}
