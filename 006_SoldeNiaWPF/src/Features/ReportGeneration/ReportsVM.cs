/*
 * View model for generating reports. It lists the formats exposed by an EventsReportGenerator and
 * keeps the selected format and a client name. Its command asks for a save path, creates the
 * folder if needed, and hands the path, format, client, project details and context to the
 * generator. It then opens the finished file with its default program.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OfficeOpenXml;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    public class ReportsVM : ObservableObject
    {
        private readonly IFileDialogService fileDialogService;

        private readonly IProjectContext projectContext;

        private readonly EventsReportGenerator reportGenerator;

        private string client = string.Empty;

        private RelayCommand? generateReportCmd;

        private IReportFormat selectedFormat;

        public ReportsVM(IProjectContext projectContext, IFileDialogService fileDialogService)
        {
            this.projectContext = projectContext;
            this.fileDialogService = fileDialogService;
            reportGenerator = new EventsReportGenerator();
            ReportFormats = reportGenerator.ReportFormats;
            // First throws if the generator exposes no formats, so at least one must exist.
            SelectedFormat = ReportFormats.First();
        }

        /// <summary>
        /// Null is read back as empty text.
        /// </summary>
        public string Client { get => client ?? string.Empty; set => SetProperty(ref client, value); }

        public RelayCommand GenerateReportCmd => generateReportCmd ??= new RelayCommand(async () =>
                        {
                            // Nothing happens without an open project. The save dialog and the
                            // generation then run inside Task.Run, off the calling thread.
                            if (projectContext.Project is null) return;
                            await Task.Run(async () =>
                            {
                                var shouldSave = fileDialogService.SaveFileDialog(out string filename, "Save Log", SelectedFormat.Name, "Excel files (*.xlsx)|*.xlsx", ".xlsx");
                                if (!shouldSave) return;
                                var file = new FileInfo(filename);
                                // A missing target folder is created before the generator writes
                                // into it.
                                if (file.Directory?.Exists == false) file.Directory?.Create();
                                try
                                {
                                    // Errors from generating or opening the report are logged as
                                    // errors rather than thrown, so the command ends quietly on
                                    // failure.
                                    await reportGenerator.Generate(file.FullName, SelectedFormat, Client, projectContext.Project.ProjectDetails, projectContext);
                                    SystemCommandHelper.OpenWithDefaultProgram(file);
                                }
                                catch (Exception ex) { EventLogService.WriteEntry(nameof(ReportsVM), $"The report could not be written or opened:\n{ex}", System.Diagnostics.EventLogEntryType.Error); }
                            });
                        });

        public List<IReportFormat> ReportFormats { get; }

        public IReportFormat SelectedFormat { get => selectedFormat; set => SetProperty(ref selectedFormat, value); }
    }
}
