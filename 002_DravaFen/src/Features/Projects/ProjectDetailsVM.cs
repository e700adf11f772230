/*
 * View model for the project details dialog. It watches the current project's details and each
 * custom detail for property changes and asks the project context to save on every change.
 * Subscriptions are made at construction and again each time the dialog opens, since the loaded
 * project can change in between; disposing removes them from the current project's details.
 * Opening the dialog with no project loaded shows a warning toast instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using SoldeNia.WPF.Features.ProjectDetails;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Toasts;
namespace DravaFen.Features.Projects
{
    public partial class ProjectDetailsVM : 
        ObservableObject, IDisposable, IAsyncDisposable
    {
        // ─────────────────────────────────────────────────────
        // FIELDS
        // ─────────────────────────────────────────────────────
        private readonly IProjectContext projectContext;
        private readonly IToasterService toaster;
        /// <summary>
        /// The generator turns this field into an observable IsConnected property.
        /// </summary>
        [ObservableProperty]
        private bool isConnected;

        // ─────────────────────────────────────────────────────
        // CONSTRUCTOR
        // ─────────────────────────────────────────────────────
        public ProjectDetailsVM(
            IProjectContext projectContext, IToasterService toaster)
        {
            if (projectContext is null)
            {
                throw new ArgumentNullException("projectContext cannot be null");
            }

            this.projectContext = projectContext;
            this.toaster = toaster;
            // Subscribes at once if a project is already loaded; otherwise nothing happens until
            // the dialog is opened.
            UpdateSubscription();
        }

        // ─────────────────────────────────────────────────────
        // PROPERTIES
        // ─────────────────────────────────────────────────────
        private RelayCommand? openDialogCmd;
        public RelayCommand OpenDialogCmd => openDialogCmd ??= new(() =>
        {
            if (projectContext.Project is null)
            {
                toaster.ShowWarning("Please select a project directory before modifying project details.");
                return;
            }
            var detailsDialog = new ProjectDetailsControl { DataContext = projectContext.Project.ProjectDetails };
            // Re-subscribing here picks up a project or custom details loaded after construction.
            UpdateSubscription();
            // The dialog is shown on the host with the identifier "RootDialogHost", and its task
            // is discarded so the command returns without waiting for the dialog to close.
            _ = DialogHost.Show(detailsDialog, "RootDialogHost");
        });

        // ─────────────────────────────────────────────────────
        // IDISPOSABLE
        // ─────────────────────────────────────────────────────
        public void Dispose()
        {
            // calls the new async logic
            DisposeAsync().AsTask().GetAwaiter().GetResult();
            GC.SuppressFinalize(this);
        }

        // ─────────────────────────────────────────────────────
        // PUBLIC ASYNC
        // ─────────────────────────────────────────────────────
        public async ValueTask DisposeAsync()
        {
            RemoveSubscription();
            GC.SuppressFinalize(this);
            await ValueTask.CompletedTask;
        }

        // ─────────────────────────────────────────────────────
        // PRIVATE
        // ─────────────────────────────────────────────────────
        private void Details_DetailsChanged(object? sender, EventArgs e)
        {
            // Any property change on the details or a custom detail asks for a save; the event
            // data is not read.
            projectContext.RequestSave();
        }

        private void RemoveSubscription()
        {
            if (projectContext.Project?.ProjectDetails is null) return;
            projectContext.Project.ProjectDetails.PropertyChanged -= Details_DetailsChanged;
            foreach (ProjectDetail d in projectContext.Project.ProjectDetails.CustomDetails)
            {
                d.PropertyChanged -= Details_DetailsChanged;
            }
        }

        private void UpdateSubscription()
        {
            if (projectContext.Project?.ProjectDetails is null) return;
            // Removing first keeps exactly one handler per object, so repeated dialog openings do
            // not make one change ask for several saves.
            RemoveSubscription();
            projectContext.Project.ProjectDetails.PropertyChanged += Details_DetailsChanged;
            foreach (ProjectDetail d in projectContext.Project.ProjectDetails.CustomDetails)
            {
                d.PropertyChanged += Details_DetailsChanged;
            }
        }
    }
}
