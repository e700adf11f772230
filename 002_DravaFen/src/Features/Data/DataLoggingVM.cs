/*
 * Keeps data-logging settings (a base directory, a sub-directory template and a filename) and
 * mirrors their combined path into an attached PathService's PathTemplate. Each setter pushes a
 * new path only when its value really changed. Pushing does nothing until a PathService is
 * attached, either by the three-argument constructor or by AttachPathService. The logging
 * service's DataLogged event feeds LatestLogFile. ApplySettingsAsync copies the three values from
 * another instance.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Stills;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace DravaFen.Features.Data
{
    [Obfuscation(Exclude = true)]
    public class DataLoggingVM : ObservableObject, ISetting, IId
    {
        DirectoryInfo directory;
        string directoryTemplate;
        FileInfo latestLogFile;
        RelayCommand openCmd;
        PathService pathService;
        RelayCommand selectDirectoryCmd;
        string filename = string.Empty;

        /// <summary>
        /// Used when deserializing: only Id is set and PathService stays null, so path updates are
        /// skipped until AttachPathService is called.
        /// </summary>
        [JsonConstructor]
        public DataLoggingVM(int id)
        {
            Id = id;
        }

        public DataLoggingVM(PathService pathService, DataLoggingService dataLoggingService, int id) : this(id)
        {
            // The path service is attached and the template pushed before the logging service is
            // checked, so a null logging service throws with PathService already set.
            AttachPathService(pathService);

            if (dataLoggingService is null) throw new ArgumentNullException(nameof(dataLoggingService));
            // The lambda subscription keeps this instance referenced by the logging service for as
            // long as that service lives.
            dataLoggingService.DataLogged += (_, e) => LatestLogFile = e;
        }

        public DirectoryInfo Directory
        {
            get => directory;
            set
            {
                // Set returns false when the new value equals the old one, so an unchanged value
                // pushes no template.
                if (!Set(nameof(Directory), ref directory, value))
                    return;

                UpdatePathTemplate();
            }
        }

        public string DirectoryTemplate
        {
            get => directoryTemplate;
            set
            {
                if (!Set(nameof(DirectoryTemplate), ref directoryTemplate, value))
                    return;

                UpdatePathTemplate();
            }
        }

        public string Filename
        {
            get => filename;
            set
            {
                if (!Set(nameof(Filename), ref filename, value))
                    return;

                UpdatePathTemplate();
            }
        }

        [PrimaryKey]
        public int Id
        {
            get;
            set;
        }

        [JsonIgnore]
        public FileInfo LatestLogFile
        {
            get => latestLogFile;
            set => Set(nameof(LatestLogFile), ref latestLogFile, value);
        }

        [JsonIgnore]
        public RelayCommand OpenCmd => openCmd
            ?? (openCmd = new RelayCommand(() =>
            {
                if (Directory != null)
                    SystemCommandHelper.OpenWithDefaultProgram(Directory.FullName);
            }, () => Directory != null));

        [JsonIgnore]
        public PathService PathService
        {
            get => pathService;
            private set => Set(nameof(PathService), ref pathService, value);
        }

        [JsonIgnore]
        public RelayCommand SelectDirectoryCmd => selectDirectoryCmd
            ?? (selectDirectoryCmd = new RelayCommand(() =>
            {
                FolderBrowserDialog folderBrowserDialog = new();
                // Cancelling the dialog leaves Directory unchanged.
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                    Directory = new DirectoryInfo(folderBrowserDialog.SelectedPath);
            }));

        public Task ApplySettingsAsync(object clone)
        {
            // Any other object, including null, is ignored and the task completes.
            if (clone is not DataLoggingVM file)
                return Task.CompletedTask;

            // Each assignment pushes its own template, so up to three updates happen and the last
            // one holds all three new values.
            Directory = file.Directory;
            Filename = file.Filename;
            DirectoryTemplate = file.DirectoryTemplate; 
            return Task.CompletedTask;
        }

        public void AttachPathService(PathService service)
        {
            PathService = service ?? throw new ArgumentNullException(nameof(service));
            UpdatePathTemplate();
        }

        /// <summary>
        /// Nulls become empty parts, so the result is never null. For example, C:\Logs, "run" and
        /// "data.csv" combine to C:\Logs\run\data.csv, and three nulls give an empty string.
        /// </summary>
        public string? GetFullPathTemplate() => Path.Combine(Directory?.FullName ?? string.Empty, DirectoryTemplate ?? string.Empty, Filename ?? string.Empty);

        void UpdatePathTemplate()
        {
            // Reads the field, which is null for instances built by the JSON constructor until
            // AttachPathService runs.
            if (pathService is null)
                return;

            pathService.PathTemplate = GetFullPathTemplate();
        }
    }
}
