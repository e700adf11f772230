/*
 * Loads a project whenever the grid path source reports a new base directory. The handler
 * initializes the project context from that directory and then, in order, saves the provider's
 * data definitions, makes sure media in the project directory have video durations, loads events
 * and points the project plan at the new root. If initialization fails, none of the later steps
 * run.
 */
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;
using DravaFen.Services;
using System.IO;

namespace DravaFen.Features.Projects
{
    public class ProjectInitializationService
    {
        private readonly IDataDefinitionProvider dataDefinitionProvider;
        private readonly ProjectPlanVM divePlanVM;
        private readonly EventsService eventsService;
        private readonly GridPathSourceService gridPathSourceService;
        private readonly IProjectContext projectContext;
        private readonly IProjectMediaRepairService projectMediaRepairService;

        public ProjectInitializationService(
            IProjectContext projectContext,
            GridPathSourceService gridPathSourceService,
            ProjectPlanVM divePlanVM,
            IProjectMediaRepairService projectMediaRepairService,
            EventsService eventsService,
            IDataDefinitionProvider dataDefinitionProvider)
        {
            this.projectContext = projectContext;
            this.gridPathSourceService = gridPathSourceService;
            this.divePlanVM = divePlanVM;
            this.projectMediaRepairService = projectMediaRepairService;
            this.eventsService = eventsService;
            this.dataDefinitionProvider = dataDefinitionProvider;
            // The subscription is made in the constructor and never removed, so the handler runs
            // for every base directory change while this instance lives.
            gridPathSourceService.BaseDirectoryChanged += GridPathSourceService_BaseDirectoryChanged;
        }

        /// <summary>
        /// Being async void, the handler returns to the event raiser at its first await; the rest
        /// runs without the raiser waiting.
        /// </summary>
        private async void GridPathSourceService_BaseDirectoryChanged(
            object? sender, DirectoryInfo e)
        {
            try
            {
                await projectContext.InitializeAsync(e);
            }
            catch
            {
                return;
            }

            // These steps depend on the context initialized above, which is why they come after
            // it.
            var defs = dataDefinitionProvider.GetDefinitions();
            await projectContext.DataDefinitions.SaveAsync(defs);
            await projectMediaRepairService.EnsureVideoDurationsAsync(
                projectContext.ProjectDirectory,
                projectContext.Media);
            await eventsService.LoadAsync();
            divePlanVM?.SetRootDirectory(e.FullName);
            // The directory template is used as the name of the directory to select in the plan
            // once the root is set.
            string day = gridPathSourceService.DirectoryTemplate;
            divePlanVM.TrySelectDirectory(day);
        }
    }
}
