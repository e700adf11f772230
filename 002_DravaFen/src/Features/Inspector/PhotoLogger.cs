/*
 * Appends a timestamped line to photolog.csv in the grid base directory whenever a watched source
 * reports a file or a still. One constructor listens to a multi-channel framegrabber's file
 * events. The other listens to a still taker's file events and to its per-channel still events.
 */
using SoldeNia.WPF.Shared.TimeSource;
using DravaFen.Features.Grid;
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using System;
using System.IO;
using ILogger = SoldeNia.WPF.Infrastructure.Logging.ILogger;

namespace DravaFen.Features.Inspector;

public class PhotoLogger
{
    private readonly GridPathSourceService gridPathSourceService;
    private readonly ILogger logger;
    private readonly ITimeSourceService timeSource;

    public PhotoLogger(MultiChannelFramegrabberVM framegrabber, ILogger logger, GridPathSourceService gridPathSourceService, ITimeSourceService timeSource)
    {
        this.logger = logger;
        this.gridPathSourceService = gridPathSourceService;
        this.timeSource = timeSource;
        framegrabber.OnFileEvent += OnFileEvent;
    }

    public PhotoLogger(MultiRayfinStillVM stillTaker, ILogger logger,
        GridPathSourceService gridPathSourceService, ITimeSourceService timeSource)
    {
        this.logger = logger;
        this.gridPathSourceService = gridPathSourceService;
        this.timeSource = timeSource;

        stillTaker.StillTakenOnChannel += (_, e) => StillTaken(e.Item1, e.Item2);
        stillTaker.OnFileEvent += OnFileEvent;
    }

    /// <summary>
    /// The log path is rebuilt on every event, so a changed base directory is used from the next
    /// line on. Being async void, the write is not awaited by whoever raised the event.
    /// </summary>
    private async void OnFileEvent(object sender, string e)
    {
        await logger.LogAsync($"{timeSource.Now():yyyy-MM-dd HHmmss.fff},{e}",
            new(Path.Combine(gridPathSourceService.BaseDirectory, "photolog.csv")));
    }

    private async void StillTaken(int channel, string e)
    {
        // Still lines place the channel number between the fixed Channel and Still Taken columns,
        // followed by the event text.
        await logger.LogAsync($"{timeSource.Now():yyyy-MM-dd HHmmss.fff},Channel,{channel},Still Taken,{e}",
            new(Path.Combine(gridPathSourceService.BaseDirectory, "photolog.csv")));
    }
}
