/*
 * Bundles the grid-mode view models and services into one object. Each constructor argument is
 * stored once in a read-only property, with no further logic. Two GridRecordingVM instances are
 * held, one for grid recording and one for clip recording. Which instance fills which role depends
 * only on the argument position, so callers must pass them in that order.
 */
using DravaFen.Features.Projects;
using DravaFen.Features.Stills;

namespace DravaFen.Features.Grid
{
    public class GridService
    {
        public GridService(
            MultiChannelFramegrabberVM multiChannelFramegrabberVM,
            GridPathSourceVM gridPathSourceVM,
            GridRecordingVM gridRecordingVM,
            GridRecordingVM clipRecordingVM,
            PictureSavingService pictureSavingService,
            GlobalStateListener globalStateListener,
            GridMixerService gridMixerService,
            ProjectDetailsVM projectDetailsVM
        )
        {
            MultiChannelFramegrabberVM = multiChannelFramegrabberVM;
            PathSourceVM = gridPathSourceVM;
            GridRecordingVM = gridRecordingVM;
            ClipRecordingVM = clipRecordingVM;
            PictureSavingService = pictureSavingService;
            GlobalStateListener = globalStateListener;
            GridMixerService = gridMixerService;
            ProjectDetailsVM = projectDetailsVM;
        }

        /// <summary>
        /// Consumers get the same instances for the whole lifetime of this object, since nothing
        /// replaces them after construction.
        /// </summary>
        public GridRecordingVM ClipRecordingVM { get; }
        public GlobalStateListener GlobalStateListener { get; }
        public GridMixerService GridMixerService { get; }
        public GridRecordingVM GridRecordingVM { get; }
        public MultiChannelFramegrabberVM MultiChannelFramegrabberVM { get; }
        public GridPathSourceVM PathSourceVM { get; }
        public PictureSavingService PictureSavingService { get; }
        public ProjectDetailsVM ProjectDetailsVM { get; }
    }
}
