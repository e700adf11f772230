/*
 * Records each saved picture in the current project's media list, but only while the grid layout
 * setting is on. The constructor attaches one handler to every notifier it is given. Each save
 * event then becomes an image entry holding the channel number, the time-source timestamp and the
 * file path relative to the project file's folder.
 */
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;
using DravaFen.Features.Stills;
using DravaFen.ViewModels;
using System;
using System.IO;

namespace DravaFen.Features.Projects
{
    public class ImageLoggingService
    {
        private readonly GlobalSettingsVM globalSettingsVM;
        private readonly IProjectContext projectContext;
        private readonly ITimeSourceService timeSourceService;

        public ImageLoggingService(IProjectContext projectContext, ITimeSourceService timeSourceService, GlobalSettingsVM globalSettingsVM, params IPictureSavedNotifier[] pictureSavedNotifiers)
        {
            this.projectContext = projectContext;
            this.timeSourceService = timeSourceService;
            this.globalSettingsVM = globalSettingsVM;

            foreach (var notifier in pictureSavedNotifiers)
            {
                notifier.PictureSaved += PictureSavedNotifier_PictureSaved;
            }
        }

        /// <summary>
        /// Async void, so a failure in AddImageAsync never reaches the notifier that raised the
        /// event.
        /// </summary>
        private async void PictureSavedNotifier_PictureSaved(object sender, PictureSavedEventArgs e)
        {
            if (!globalSettingsVM.IsGridLayout)
            {
                return;
            }
            var projectFile = new FileInfo(projectContext.Project.ProjectFilePath);
            // For a project file in C:\P and a picture saved as C:\P\shots\1.png, this yields
            // shots\1.png.
            var relativePath = Path.GetRelativePath(projectFile.DirectoryName, e.SavedFile.FullName);
            await projectContext.Media.AddImageAsync(new ImageInfo
            {
                ChannelNumber = e.ChannelNumber,
                Created = timeSourceService.Now(),
                Path = relativePath
            });
        }
    }
}
