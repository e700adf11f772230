/*
 * Copies recorder video events into the loaded project's media list: each recorder's start adds a
 * video record and each completion updates it. Both handlers go through CreateProjectVideoInfo,
 * which rewrites the absolute file path so it is relative to the grid path source's base
 * directory. It drops the event when no project is loaded or no base directory is set.
 */
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Projects;
using DravaFen.Services;
using System;
using System.IO;
using System.Threading;

namespace DravaFen.Features.Recording;

public class InspectionVideoLoggingService
{
	private readonly GridPathSourceService gridPathSourceService;
	private readonly IProjectContext projectContext;

	public InspectionVideoLoggingService(SoldeNiaRecorder[] recorders, GridPathSourceService gridPathSourceService, IProjectContext projectContext)
	{
		this.gridPathSourceService = gridPathSourceService;
		this.projectContext = projectContext;

		foreach (var recorder in recorders)
		{
			recorder.VideoStarted += this.Recorder_VideoStarted;
			recorder.VideoCompleted += this.OnFileCompleted;
		}
	}
	/// <summary>
	/// Returns a copy of the recorder's info with only Path changed, or null when there is nowhere
	/// to store it, so the caller's original is left as it was.
	/// </summary>
	private VideoInfo CreateProjectVideoInfo(VideoInfo videoInfo)
	{
		if (!this.projectContext.IsLoaded)
			return null;

		string baseDirectory = this.gridPathSourceService.BaseDirectory;
		if (string.IsNullOrWhiteSpace(baseDirectory))
			return null;

		// Example: base C:\Data with video C:\Data\Dive1\a.mp4 gives Dive1\a.mp4. A video outside
		// the base gets ..\ segments, and one on a different drive keeps its full path.
		string relativePath = Path.GetRelativePath(baseDirectory, videoInfo.Path);

		return new VideoInfo
		{
			ChannelNumber = videoInfo.ChannelNumber,
			Duration = videoInfo.Duration,
			Path = relativePath,
			Created = videoInfo.Created,
			SessionId = videoInfo.SessionId
		};
	}
	private async void OnFileCompleted(object sender, VideoInfo e)
	{
		VideoInfo projectVideoInfo = this.CreateProjectVideoInfo(e);
		if (projectVideoInfo == null) return;

		// A null result from CreateProjectVideoInfo skips the update in the same way the start
		// handler skips the add.
		await this.projectContext.Media.UpdateVideoAsync(projectVideoInfo, CancellationToken.None);
	}

	private async void Recorder_VideoStarted(object sender, VideoInfo e)
	{
		VideoInfo projectVideoInfo = this.CreateProjectVideoInfo(e);
		if (projectVideoInfo == null) return;
		await this.projectContext.Media.AddVideoAsync(projectVideoInfo, CancellationToken.None);
	}
}
