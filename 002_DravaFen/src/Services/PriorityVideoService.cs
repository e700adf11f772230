/*
 * Keeps the channel views and the one shown in front. The constructor picks the first view; the
 * command picks another, marks it the only active view and leaves grid layout.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Shared.Dispatch;
using DravaFen.ViewModels;

namespace DravaFen.Services
{
    /// <summary>
    /// Holds every channel and the one shown in front (the priority video). Choosing a channel makes
    /// it the only active one and leaves the grid layout.
    /// </summary>
    public class PriorityVideoService : ObservableObject
    {
        private readonly GlobalSettingsVM globalSettings;
        private PriorityVideo priorityVideo;
        private RelayCommand<PriorityVideo> setPriorityVideoCmd;

        public PriorityVideoService(PriorityVideo[] videos, GlobalSettingsVM globalSettings, SKUVM skuVM, IDispatcher dispatcher)
        {
            Videos = videos;
            this.globalSettings = globalSettings;
            // With an empty array this is null and no view is active.
            SetPriorityVideo(videos.FirstOrDefault());
        }

        public PriorityVideo PriorityVideo
        {
            get => priorityVideo;
            private set => Set(ref priorityVideo, value);
        }

        /// <summary>
        /// The can-execute check keeps a null choice out; grid layout is switched off only here,
        /// not at construction.
        /// </summary>
        public RelayCommand<PriorityVideo> SetPriorityVideoCmd => setPriorityVideoCmd ??= new RelayCommand<PriorityVideo>(video =>
        {
            SetPriorityVideo(video);
            if (globalSettings != null)
            {
                globalSettings.IsGridLayout = false;
            }
        }, video => video != null);

        public PriorityVideo[] Videos { get; }

        private void SetPriorityVideo(PriorityVideo video)
        {
            foreach (var v in Videos)
            {
                // With A, B and C and B chosen, A and C become inactive and B active; a video not
                // in Videos leaves all inactive.
                v.IsActive = v == video;
            }
            PriorityVideo = video;
        }
    }
}
