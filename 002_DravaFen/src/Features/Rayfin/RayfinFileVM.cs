/*
 * View model for editing the four file-naming templates. It mirrors the service's templates and
 * refresh flag through event subscriptions. It validates each template through IDataErrorInfo
 * against a fixed set of date and time tags. It exposes commands that reload the templates from
 * the device or send all four edits. Edits to the bound properties stay local until ApplyCmd runs,
 * and any later service event overwrites them with the value the service stored.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.TagBox;

namespace DravaFen.Features.Rayfin
{
    public class RayfinFileVM : ObservableObject, IDataErrorInfo
    {
        private readonly IDialogService dialogService;
        private readonly RayfinFileService rayfinFileService;
        private RelayCommand? applyCmd;
        private bool isRefreshRequired;
        private string? recordingdirectory;
        private string? recordingfilename;
        private string? stilldirectory;
        private string? stillfilename;
        private RelayCommand? updateCmd;

        public RayfinFileVM(RayfinFileService rayfinFileService, IDialogService dialogService)
        {
            // The handlers run on whatever thread raises the service event. Because each
            // Set*Template call assigns through the service setter, applying an edit echoes the
            // same value back into these properties.
            rayfinFileService.StillDirectoryTemplateChanged += (_, e) => StillDirectory = e;
            rayfinFileService.StillFilenameTemplateChanged += (_, e) => StillFilename = e;
            rayfinFileService.RecordingDirectoryTemplateChanged += (_, e) => RecordingDirectory = e;
            rayfinFileService.RecordingFilenameTemplateChanged += (_, e) => RecordingFilename = e;
            rayfinFileService.IsRefreshRequiredChanged += (_, e) => IsRefreshRequired = e;

            this.rayfinFileService = rayfinFileService;
            this.dialogService = dialogService;
        }

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public RelayCommand ApplyCmd => applyCmd ??=
            new RelayCommand(async () => await ApplyFileSettings());

        /// <summary>
        /// Returns the first non-empty message, checking RecordingDirectory, RecordingFilename,
        /// StillDirectory and StillFilename in that order; it returns "" when all four pass.
        /// </summary>
        public string Error
        {
            get
            {
                string error = this[nameof(RecordingDirectory)];
                if (!string.IsNullOrEmpty(error))
                {
                    return error;
                }

                error = this[nameof(RecordingFilename)];
                if (!string.IsNullOrEmpty(error))
                {
                    return error;
                }

                error = this[nameof(StillDirectory)];
                if (!string.IsNullOrEmpty(error))
                {
                    return error;
                }

                error = this[nameof(StillFilename)];
                if (!string.IsNullOrEmpty(error))
                {
                    return error;
                }

                return string.Empty;
            }
        }

        public bool IsRefreshRequired
        {
            get => isRefreshRequired;
            private set => Set(ref isRefreshRequired, value);
        }

        /// <summary>
        /// This fixed list is passed to TagPathValidator for every template, so only these eight
        /// tags count as valid placeholders.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<TagSuggestion> TagSuggestions { get; } = new()
        {
            new TagSuggestion("YYYY", TagPalette.DateTimeBrush),
            new TagSuggestion("MM", TagPalette.DateTimeBrush),
            new TagSuggestion("dd", TagPalette.DateTimeBrush),
            new TagSuggestion("HH", TagPalette.DateTimeBrush),
            new TagSuggestion("mm", TagPalette.DateTimeBrush),
            new TagSuggestion("ss", TagPalette.DateTimeBrush),
            new TagSuggestion("ms", TagPalette.DateTimeBrush),
            new TagSuggestion("fff", TagPalette.DateTimeBrush)
        };
        public RayfinFileService RayfinFileService => rayfinFileService;
        /// <summary>
        /// Declared as non-nullable, but the backing field stays null until the service raises its
        /// first RecordingDirectoryTemplateChanged.
        /// </summary>
        public string RecordingDirectory
        {
            get => recordingdirectory;
            set => Set(ref recordingdirectory, value);
        }

        public string RecordingFilename
        {
            get => recordingfilename;
            set => Set(ref recordingfilename, value);
        }

        public string? StillDirectory
        {
            get => stilldirectory;
            set => Set(ref stilldirectory, value);
        }

        public string StillFilename
        {
            get => stillfilename;
            set => Set(ref stillfilename, value);
        }

        /// <summary>
        /// LoadSettings swallows its failures, so this command gives no feedback when the device
        /// cannot be reached. On success, each loaded template overwrites the matching bound
        /// property.
        /// </summary>
        public RelayCommand UpdateCmd => updateCmd ??=
            new RelayCommand(async () => await rayfinFileService.LoadSettings());

        /// <summary>
        /// Directories are checked in PathSegmentsWithExtensions mode and filenames in
        /// SingleSegmentWithExtensions mode. A null result from the validator, or an unknown column
        /// name, yields "", which means valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string message = string.Empty;

                switch (columnName)
                {
                    case nameof(RecordingDirectory):
                        message = TagPathValidator.Validate(
                                      RecordingDirectory,
                                      TagSuggestions,
                                      TagPathValidationMode.PathSegmentsWithExtensions,
                                      true) ??
                                  string.Empty;

                        break;
                    case nameof(RecordingFilename):
                        message =
                            TagPathValidator.Validate(
                                RecordingFilename,
                                TagSuggestions,
                                TagPathValidationMode.SingleSegmentWithExtensions,
                                true) ?? string.Empty;

                        break;
                    case nameof(StillDirectory):
                        message = TagPathValidator.Validate(
                                      StillDirectory,
                                      TagSuggestions,
                                      TagPathValidationMode.PathSegmentsWithExtensions,
                                      true) ??
                                  string.Empty;

                        break;
                    case nameof(StillFilename):
                        message =
                            TagPathValidator.Validate(
                                StillFilename,
                                TagSuggestions,
                                TagPathValidationMode.SingleSegmentWithExtensions,
                                true) ?? string.Empty;
                        break;
                }

                return message;
            }
        }

        /// <summary>
        /// The four templates are sent in a fixed order: recording directory, still directory,
        /// recording filename, still filename. Each false result shows its own dialog without
        /// stopping the rest. For recording templates, false also covers an active recording. The
        /// indexer's validation messages are not checked before sending.
        /// </summary>
        public async Task ApplyFileSettings()
        {
            if (!await rayfinFileService.SetRecordingDirectoryTemplate(RecordingDirectory))
            {
                dialogService.ShowDialog("Recording directory must have a valid name.", "Nordvik", MessageBoxButton.OK);
            }

            if (!await rayfinFileService.SetStillDirectoryTemplate(StillDirectory))
            {
                dialogService.ShowDialog("Still directory must have a valid name.", "Nordvik", MessageBoxButton.OK);
            }

            if (!await rayfinFileService.SetRecordingFilenameTemplate(RecordingFilename))
            {
                dialogService.ShowDialog("Recording filename must have a valid name.", "Nordvik", MessageBoxButton.OK);
            }

            if (!await rayfinFileService.SetStillFilenameTemplate(StillFilename))
            {
                dialogService.ShowDialog("Still filename must have a valid name.", "Nordvik", MessageBoxButton.OK);
            }
        }
    }
}
