/*
 * Holds the user-editable base directory and the directory and filename templates, and keeps them
 * in two-way sync with SCIPathSourceService. Each property setter sends a changed value to the
 * service, and the service's change events write back through the same setters. Templates are
 * validated through IDataErrorInfo against TagSuggestions. That list holds built-in time and
 * channel tags and gains field names from DefinedDataRepo whenever the repository raises
 * FieldsUpdated. The parameterless constructor builds a detached instance with no service,
 * repository or dispatcher, whose values ApplySettingsAsync can copy into a connected instance.
 */
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Unsorted;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.Nexus.Shared.Storage;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.TagBox;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using DravaFen.Services;
using System.IO;
using System.Windows.Forms;

namespace DravaFen.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class SCIPathSourceVM : ObservableObject, ISetting, IId, IDataErrorInfo
    {
        /// <summary>
        /// Null on the parameterless path, which is why each setter reaches it through ?.
        /// </summary>
        private readonly SCIPathSourceService service;
        private DirectoryInfo baseDirectory;
        private string directoryTemplate;
        private string mediaFilenameTemplate;
        private readonly DefinedDataRepo definedDataRepo;
        private readonly IDispatcher dispatcher;

        /// <summary>
        /// Not serialized. Every built-in tag uses DateTimeBrush, so the pruning in
        /// DefinedDataRepo_FieldsUpdated, which removes only DefinedDataBrush entries, never
        /// removes them.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<TagSuggestion> TagSuggestions { get; } = new()
        {
                new ("YYYY", TagPalette.DateTimeBrush),
                new ("yyyy", TagPalette.DateTimeBrush),
                new ("YY", TagPalette.DateTimeBrush),
                new ("MM", TagPalette.DateTimeBrush),
                new ("DD", TagPalette.DateTimeBrush),
                new ("dd", TagPalette.DateTimeBrush),
                new ("HH", TagPalette.DateTimeBrush),
                new ("HOUR", TagPalette.DateTimeBrush),
                new ("MINUTE", TagPalette.DateTimeBrush),
                new ("mm", TagPalette.DateTimeBrush),
                new ("SECOND", TagPalette.DateTimeBrush),
                new ("ss", TagPalette.DateTimeBrush),
                new ("ms", TagPalette.DateTimeBrush),
                new ("fff", TagPalette.DateTimeBrush),
                new ("type", TagPalette.DateTimeBrush),
                new ("channel", TagPalette.DateTimeBrush),
                new ("channelname", TagPalette.DateTimeBrush),
                new ("channelnumber", TagPalette.DateTimeBrush)
        };
        /// <summary>
        /// Used by JSON deserialization: service, repository and dispatcher stay null, so the
        /// instance only carries values and forwards nothing.
        /// </summary>
        [JsonConstructor]
        public SCIPathSourceVM() { }
        [PreferredConstructor]
        public SCIPathSourceVM(SCIPathSourceService service, DefinedDataRepo definedDataRepo, IDispatcher dispatcher)
        {
            // Only the service is checked; the repository is dereferenced without a check at the
            // FieldsUpdated subscription below.
            if (service == null)
            {
                throw new ArgumentNullException("PathSourceService cannot be null");
            }
            this.service = service;
            this.definedDataRepo = definedDataRepo;
            this.dispatcher = dispatcher;
            // Set default values
            DirectoryTemplate = "${channelname}\\${yyyy}\\${MM}\\${dd}";
            FilenameTemplate = "${HH}${mm}${ss}_${fff}";

            // Subscribe to service events
            service.BaseDirectoryChanged += (_, e) => BaseDirectory = e;
            service.DirectoryTemplateChanged += (_, e) => DirectoryTemplate = e;
            service.FilenameTemplateChanged += (_, e) => FilenameTemplate = e;

            definedDataRepo.FieldsUpdated += DefinedDataRepo_FieldsUpdated;
        }

        public DirectoryInfo BaseDirectory
        {
            get => baseDirectory;
            set
            {
                if (Set(nameof(BaseDirectory), ref baseDirectory, value))
                {
                    service?.SetBaseDirectory(value);
                }
            }
        }

        public string DirectoryTemplate
        {
            get => directoryTemplate;
            set
            {
                if (Set(nameof(DirectoryTemplate), ref directoryTemplate, value))
                {
                    service?.SetDirectoryTemplate(value);
                }
            }
        }

        /// <summary>
        /// Returns the first non-empty indexer result, checking DirectoryTemplate before
        /// FilenameTemplate; an empty string means both templates passed.
        /// </summary>
        public string Error
        {
            get
            {
                string error = this[nameof(DirectoryTemplate)];
                if (!string.IsNullOrEmpty(error))
                    return error;

                error = this[nameof(FilenameTemplate)];
                if (!string.IsNullOrEmpty(error))
                    return error;

                return string.Empty;
            }
        }

        public string FilenameTemplate
        {
            get => mediaFilenameTemplate;
            set
            {
                if (Set(nameof(FilenameTemplate), ref mediaFilenameTemplate, value))
                {
                    service?.SetFilenameTemplate(value);
                }
            }
        }

        [PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// Created on first access and cached in selectDirectoryCmd. Cancelling the dialog leaves
        /// BaseDirectory unchanged, while OK goes through the setter and so reaches the service.
        /// </summary>
        [JsonIgnore]
        public RelayCommand SelectDirectoryCmd => selectDirectoryCmd ??= new RelayCommand(() =>
        {
            var folderDialog = new FolderBrowserDialog();
            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                BaseDirectory = new DirectoryInfo(folderDialog.SelectedPath);
            }
        });

        /// <summary>
        /// Each template is checked against the current TagSuggestions in the mode for its part of
        /// the path. A null validator result becomes an empty string, which IDataErrorInfo treats
        /// as no error, and other column names always pass.
        /// </summary>
        public string this[string columnName]
            => columnName switch
            {
                nameof(DirectoryTemplate) => TagPathValidator
                    .Validate(DirectoryTemplate, TagSuggestions,
                              TagPathValidationMode.DirectoryOnly, true) ?? string.Empty,
                nameof(FilenameTemplate) => TagPathValidator
                    .Validate(FilenameTemplate, TagSuggestions,
                              TagPathValidationMode.FileNameOnly, true) ?? string.Empty,
                _ => string.Empty,
            };

        private RelayCommand selectDirectoryCmd;

        /// <summary>
        /// Copies the three path properties through their setters, so each changed value reaches
        /// this instance's service; Id is not copied. The work is synchronous, so the returned task
        /// is already complete.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            SCIPathSourceVM settings = clone as SCIPathSourceVM;

            this.BaseDirectory = settings.BaseDirectory;
            this.DirectoryTemplate = settings.DirectoryTemplate;
            this.FilenameTemplate = settings.FilenameTemplate;

            return Task.CompletedTask;
        }
        /// <summary>
        /// Rebuilds the defined-data part of TagSuggestions from the repository keys. Empty and
        /// duplicate keys are dropped, a name already present under any brush is not added again,
        /// and DefinedDataBrush entries whose key is gone are removed. Example: keys lot, lot, site
        /// and MM, with an older batch entry, add lot and site, skip MM as a built-in, and remove
        /// batch.
        /// </summary>
        private void DefinedDataRepo_FieldsUpdated(object sender, EventArgs e)
        {
            // Deferred query: the Contains test below reads CombinedData again for each suggestion
            // it checks.
            var fields = definedDataRepo.CombinedData.Select(kvp => kvp.Key).Where(f => !string.IsNullOrEmpty(f)).Distinct();
            foreach (var field in fields)
            {
                // The Any check runs inside the dispatcher.Invoke call, so it sees additions made
                // in earlier iterations.
                dispatcher.Invoke(() =>
                {
                    if (!TagSuggestions.Any(ts => ts.Name == field))
                    {
                        TagSuggestions.Add(new TagSuggestion(field, TagPalette.DefinedDataBrush));
                    }
                });
            }
            // ToList takes a snapshot before any removal, so removing entries does not alter the
            // sequence being enumerated.
            foreach (var suggestion in TagSuggestions.Where(ts => !fields.Contains(ts.Name) && ts.Background == TagPalette.DefinedDataBrush).ToList())
            {
                dispatcher.Invoke(() => { TagSuggestions.Remove(suggestion); });
            }
            // Raising change for both templates lets bound validation run again against the new
            // tag set.
            RaisePropertyChanged(nameof(DirectoryTemplate));
            RaisePropertyChanged(nameof(FilenameTemplate));
        }
    }
}
