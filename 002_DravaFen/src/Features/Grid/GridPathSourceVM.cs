/*
 * Holds the grid-mode folder and filename template settings and keeps them in step with
 * GridPathSourceService in both directions. Setting BaseDirectory, DirectoryTemplate or
 * FilenameTemplate pushes the value to the service, and the service's change events write back
 * through the same setters, which call the service again only when the value differs. The still
 * and recording templates are kept here and only raise IsRefreshRequired until ApplySettings
 * copies them to every started Rayfin file service. Templates are validated through IDataErrorInfo
 * against TagSuggestions, which DefinedDataRepo field updates extend with defined-data tags. A
 * review command brings a window matching the base directory to the front or opens the directory.
 */
#nullable enable
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.TagBox;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using SymeBex.FenreRia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using DataObject = System.Windows.DataObject;

namespace DravaFen.Features.Grid
{
    [Obfuscation(Exclude = true)]
    public class GridPathSourceVM : ObservableObject, ISetting, IId, IDataErrorInfo
    {
        /// <summary>
        /// Used when FilenameTemplate is set to null or empty. Tags use the ${name} form: date and
        /// time tags, then @ and the channelname tag.
        /// </summary>
        private const string DefaultFilenameTemplate = "${yyyy}${MM}${dd}${HH}${mm}${ss}${fff}@${channelname}";

        private readonly DefinedDataRepo definedDataRepo;
        private readonly IDialogService dialog;
        private readonly IDispatcher dispatcher;
        private readonly IEnumerable<RayfinService> rayfinServices;
        private readonly GridPathSourceService service;
        private readonly ForegroundWindowService windowGrabber;
        private RelayCommand? applyCmd;
        private DirectoryInfo? baseDirectory;
        private string? directoryTemplate;
        private bool isRefreshRequired;
        private string? mediaFilenameTemplate;
        private RelayCommand? reviewMediaCmd;
        /// <summary>
        /// These four templates start with the same ${name} tag syntax. A change to any of them
        /// only sets IsRefreshRequired, and it reaches the Rayfin services when ApplySettings runs.
        /// </summary>
        private string? recordingdirectory = "Recording_SYNC_${yyyy}-${MM}-${dd}";
        private string? recordingfilename = "${HH}${mm}${ss}.${fff}";
        private RelayCommand? selectDirectoryCmd;
        private string? stilldirectory = "Still_SYNC_${yyyy}-${MM}-${dd}";
        private string? stillfilename = "${HH}${mm}${ss}.${fff}";
        private RelayCommand? updateCmd;

        /// <summary>
        /// Leaves every injected field null, which is why the setters reach the service through
        /// null-conditional calls.
        /// </summary>
        [JsonConstructor]
        public GridPathSourceVM() { }

        [PreferredConstructor]
        public GridPathSourceVM(
            GridPathSourceService service,
            IDialogService dialog,
            IDispatcher dispatcher,
            ForegroundWindowService windowGrabber,
            IEnumerable<RayfinService> rayfinServices,
            DefinedDataRepo definedDataRepo
        )
        {
            if (service == null)
            {
                throw new ArgumentNullException("PathSourceService cannot be null");
            }
            this.service = service;
            this.dialog = dialog;
            this.dispatcher = dispatcher;
            this.windowGrabber = windowGrabber;
            this.rayfinServices = rayfinServices;
            this.definedDataRepo = definedDataRepo;

            // The defaults are assigned before the service events are subscribed, so they are
            // pushed to the service but any change events it raises in response are not seen here.
            DirectoryTemplate = "DATA_${yyyy}${MM}${dd}${HH}${mm}${ss}${fff}";
            FilenameTemplate = DefaultFilenameTemplate;

            service.BaseDirectoryChanged += Service_BaseDirectoryChanged;
            // Service changes come back through the public setters. For strings, Set compares by
            // value, so an echo of the value just sent stops there and does not call the service
            // again.
            service.DirectoryTemplateChanged += (_, e) => DirectoryTemplate = e;
            service.FilenameTemplateChanged += (_, e) => FilenameTemplate = e;

            // Keeps the defined-data tag suggestions in line with the repository's fields; see
            // DefinedDataRepo_FieldsUpdated.
            definedDataRepo.FieldsUpdated += DefinedDataRepo_FieldsUpdated;
        }

        [JsonIgnore]
        public RelayCommand ApplyCmd =>
            applyCmd ??= new RelayCommand(
                async () =>
                {
                    ApplySettings();
                },
                false
            );

        public DirectoryInfo? BaseDirectory
        {
            get { return baseDirectory; }
            set
            {
                // Passes the new directory, including null, to the service only when it differs
                // from the stored one.
                if (Set(nameof(BaseDirectory), ref baseDirectory, value))
                {
                    service?.SetBaseDirectory(value);
                }
            }
        }

        public string? DirectoryTemplate
        {
            get { return directoryTemplate; }
            set
            {
                if (Set(nameof(DirectoryTemplate), ref directoryTemplate, value))
                {
                    service?.SetDirectoryTemplate(value);
                }
            }
        }

        /// <summary>
        /// Returns the first non-empty error, checking DirectoryTemplate before FilenameTemplate.
        /// Returns empty when both templates pass validation.
        /// </summary>
        public string Error
        {
            get
            {
                var directoryError = this[nameof(DirectoryTemplate)];
                if (!string.IsNullOrEmpty(directoryError))
                {
                    return directoryError;
                }

                var filenameError = this[nameof(FilenameTemplate)];
                if (!string.IsNullOrEmpty(filenameError))
                {
                    return filenameError;
                }

                return string.Empty;
            }
        }

        public string? FilenameTemplate
        {
            get { return mediaFilenameTemplate; }
            set
            {
                // An empty value is not stored. The default template goes to the service instead,
                // and the backing field changes only if the service's FilenameTemplateChanged
                // event writes the default back through this setter. For example, setting "" calls
                // SetFilenameTemplate(DefaultFilenameTemplate) and leaves mediaFilenameTemplate as
                // it was.
                if (string.IsNullOrEmpty(value))
                {
                    service?.SetFilenameTemplate(DefaultFilenameTemplate);
                }
                else
                {
                    if (Set(nameof(FilenameTemplate), ref mediaFilenameTemplate, value))
                    {
                        service?.SetFilenameTemplate(value);
                    }
                }
            }
        }

        [PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// Set to true by the four Rayfin template setters when a value changes. Cleared only at
        /// the end of ApplySettings.
        /// </summary>
        public bool IsRefreshRequired
        {
            get { return isRefreshRequired; }
            private set { Set(nameof(IsRefreshRequired), ref isRefreshRequired, value); }
        }

        /// <summary>
        /// Built-in tags used by template validation. Some are listed in more than one spelling,
        /// such as yyyy and YYYY. DefinedDataRepo_FieldsUpdated removes only tags whose Background
        /// is DefinedDataBrush, so these entries are candidates for removal only if that brush
        /// matches theirs.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<TagSuggestion> TagSuggestions { get; } =
            new ObservableCollection<TagSuggestion>
            {
                new("YYYY", TagPalette.DateTimeBrush),
                new("yyyy", TagPalette.DateTimeBrush),
                new("YY", TagPalette.DateTimeBrush),
                new("MM", TagPalette.DateTimeBrush),
                new("DD", TagPalette.DateTimeBrush),
                new("dd", TagPalette.DateTimeBrush),
                new("HH", TagPalette.DateTimeBrush),
                new("HOUR", TagPalette.DateTimeBrush),
                new("MINUTE", TagPalette.DateTimeBrush),
                new("mm", TagPalette.DateTimeBrush),
                new("SECOND", TagPalette.DateTimeBrush),
                new("ss", TagPalette.DateTimeBrush),
                new("ms", TagPalette.DateTimeBrush),
                new("fff", TagPalette.DateTimeBrush),
                new("type", TagPalette.DateTimeBrush),
                new("channel", TagPalette.DateTimeBrush),
                new("channelname", TagPalette.DateTimeBrush),
                new("channelnumber", TagPalette.DateTimeBrush),
                new("ProjectPlanItem", TagPalette.ProjectBrush),
                new("Name", TagPalette.ProjectBrush),
                new("Client", TagPalette.ProjectBrush),
                new("Location", TagPalette.ProjectBrush),
                new("Notes", TagPalette.ProjectBrush),
                new("Vessel", TagPalette.ProjectBrush),
            };

        public string? RecordingDirectory
        {
            get { return recordingdirectory; }
            set
            {
                if (Set(nameof(RecordingDirectory), ref recordingdirectory, value))
                {
                    IsRefreshRequired = true;
                }
            }
        }

        public string? RecordingFilename
        {
            get { return recordingfilename; }
            set
            {
                if (Set(nameof(RecordingFilename), ref recordingfilename, value))
                {
                    IsRefreshRequired = true;
                }
            }
        }

        /// <summary>
        /// Needs a BaseDirectory and otherwise asks the user to pick one. It searches with an exact
        /// match, so for C:\Data\Run1 only a window whose text equals "Run1" (the DirectoryInfo
        /// Name) is brought forward.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ReviewMediaCmd =>
            reviewMediaCmd ??= new RelayCommand(
                async () =>
                {
                    if (BaseDirectory == null)
                    {
                        dialog.ShowDialog(
                            "Please select a directory from the Folder/Filename Settings to review the media."
                        );
                        return;
                    }

                    if (!string.IsNullOrEmpty(BaseDirectory?.FullName))
                    {
                        await OpenAsync(BaseDirectory, true);
                    }
                },
                false
            );

        [JsonIgnore]
        public RelayCommand SelectDirectoryCmd =>
            selectDirectoryCmd ??= new RelayCommand(
                () =>
                {
                    // Only an OK result assigns a directory, which then reaches the service
                    // through the BaseDirectory setter. A cancelled dialog leaves the current
                    // directory unchanged.
                    var browser = new FolderBrowserDialog();
                    var result = browser.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        BaseDirectory = new DirectoryInfo(browser.SelectedPath);
                    }
                },
                false
            );

        public string? StillDirectory
        {
            get { return stilldirectory; }
            set
            {
                if (Set(nameof(StillDirectory), ref stilldirectory, value))
                {
                    IsRefreshRequired = true;
                }
            }
        }

        public string? StillFilename
        {
            get { return stillfilename; }
            set
            {
                if (Set(nameof(StillFilename), ref stillfilename, value))
                {
                    IsRefreshRequired = true;
                }
            }
        }

        public RelayCommand UpdateCmd =>
            updateCmd ??= new RelayCommand(
                async () =>
                {
                },
                false
            );

        /// <summary>
        /// Reports the error for one property. DirectoryTemplate is checked in Directory mode and
        /// FilenameTemplate in File mode, both against the current TagSuggestions, and a null
        /// validator result becomes empty. Other property names never report an error.
        /// </summary>
        public string this[string columnName] =>
            columnName switch
            {
                nameof(DirectoryTemplate) => TagPathValidator.Validate(
                    DirectoryTemplate,
                    TagSuggestions,
                    TagPathValidationMode.Directory
                ) ?? string.Empty,
                nameof(FilenameTemplate) => TagPathValidator.Validate(
                    FilenameTemplate,
                    TagSuggestions,
                    TagPathValidationMode.File
                ) ?? string.Empty,
                _ => string.Empty,
            };

        /// <summary>
        /// Runs one Parallel.ForEach pass per template. Each pass finishes for all started Rayfins
        /// before the next begins, but the order among Rayfins within a pass is not fixed.
        /// GetStartedRayfins is evaluated again for each pass, and Rayfins that are not started
        /// receive nothing until the next apply.
        /// </summary>
        public void ApplySettings()
        {
            Parallel.ForEach(GetStartedRayfins(), r => r.SetStillDirectoryTemplate(StillDirectory));
            Parallel.ForEach(GetStartedRayfins(), r => r.SetStillFilenameTemplate(StillFilename));
            Parallel.ForEach(
                GetStartedRayfins(),
                r => r.SetRecordingFilenameTemplate(RecordingFilename)
            );
            Parallel.ForEach(
                GetStartedRayfins(),
                r => r.SetRecordingDirectoryTemplate(RecordingDirectory)
            );

            IsRefreshRequired = false;
        }

        /// <summary>
        /// Copies the values through the setters, so the base directory and the two main templates
        /// also reach the service. The Rayfin templates are copied only when SKUService.ShowRayfin
        /// is set, and then only raise IsRefreshRequired without applying.
        /// </summary>
        public async Task ApplySettingsAsync(object clone)
        {
            var vm = clone as GridPathSourceVM;

            BaseDirectory = vm.BaseDirectory;
            DirectoryTemplate = vm.DirectoryTemplate;
            FilenameTemplate = vm.FilenameTemplate;

            if (SKUService.ShowRayfin)
            {
                StillFilename = vm.StillFilename;
                StillDirectory = vm.StillDirectory;
                RecordingDirectory = vm.RecordingDirectory;
                RecordingFilename = vm.RecordingFilename;
            }
        }

        /// <summary>
        /// Brings the defined-data tags in line with the distinct, non-empty keys of CombinedData.
        /// Each key with no tag of the same name is added with DefinedDataBrush, so a key equal to
        /// a built-in such as "Name" is not added twice. Then every DefinedDataBrush tag whose name
        /// is no longer a key is removed. Collection changes run on the dispatcher thread.
        /// </summary>
        private void DefinedDataRepo_FieldsUpdated(object? sender, EventArgs e)
        {
            var availableFields = definedDataRepo
                .CombinedData.Select(kvp => kvp.Key)
                .Where(f => !string.IsNullOrEmpty(f))
                .Distinct();

            foreach (var field in availableFields)
            {
                dispatcher.Invoke(() =>
                {
                    if (!TagSuggestions.Any(ts => ts.Name == field))
                    {
                        TagSuggestions.Add(new TagSuggestion(field, TagPalette.DefinedDataBrush));
                    }
                });
            }

            // ToList takes a snapshot, because removing tags while enumerating TagSuggestions
            // itself would change the collection during enumeration.
            foreach (
                TagSuggestion ts in TagSuggestions
                    .Where(ts =>
                        !availableFields.Contains(ts.Name)
                        && ts.Background == TagPalette.DefinedDataBrush
                    )
                    .ToList()
            )
            {
                dispatcher.Invoke(() =>
                {
                    TagSuggestions.Remove(ts);
                });
            }

            // Raising these again makes bindings query the indexer again, so validation reflects
            // the changed tag set.
            RaisePropertyChanged(nameof(DirectoryTemplate));
            RaisePropertyChanged(nameof(FilenameTemplate));
        }

        /// <summary>
        /// Returns the file service of each Rayfin whose input reports IsStarted. The == true test
        /// also drops null entries. The result is deferred, so every enumeration reads IsStarted
        /// again.
        /// </summary>
        private IEnumerable<RayfinFileService> GetStartedRayfins()
        {
            return rayfinServices
                .Where(r => r?.RayfinInput.IsStarted == true)
                .Select(r => r?.RayfinfileVM.RayfinFileService);
        }

        /// <summary>
        /// The query runs through the dispatcher. Keys are the handles later passed to
        /// SetForegroundWindowAsync, and values are the strings compared with a path name.
        /// </summary>
        private async Task<IDictionary<nint, string>> GetWindowsAsync()
        {
            IDictionary<nint, string> windows = new Dictionary<nint, string>();
            await dispatcher.Invoke(async () =>
            {
                windows = await windowGrabber.GetWindowsAsync();
            });
            return windows;
        }

        /// <summary>
        /// If any window value matches the path's Name, the first match is brought to the
        /// foreground. Otherwise the full path opens with the default program. An exact search
        /// needs equal text, while a contains search lets "DATA_1 - Explorer" match the folder
        /// DATA_1.
        /// </summary>
        private async Task OpenAsync(
            FileSystemInfo path,
            bool searchExact = true // true means exact match, false means contains
        )
        {
            var windows = await GetWindowsAsync();
            bool isExplorerOpen = windows.Any(w =>
                searchExact == true ? w.Value == path.Name : w.Value.Contains(path.Name)
            );

            if (isExplorerOpen)
            {
                var window = windows.First(w =>
                    searchExact == true ? w.Value == path.Name : w.Value.Contains(path.Name)
                );
                await windowGrabber.SetForegroundWindowAsync(window.Key);
            }
            else
            {
                SystemCommandHelper.OpenWithDefaultProgram(path.FullName);
            }
        }

        private void Service_BaseDirectoryChanged(object? sender, DirectoryInfo? e)
        {
            BaseDirectory = e;
        }
    }
}
