/*
 * Holds the still-picture path settings: a base folder, a directory template, a filename template
 * and a file type. Every change to the folder or to either template is pushed to PathService as
 * one combined template. The instance listens to its own PropertyChanged event. That handler
 * restores the default filename template when it is cleared, raises the template-changed events
 * and rebuilds PathService.PathTemplate. ApplySettingsAsync copies a clone's values through the
 * setters, so applying settings runs the same handler.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Enums;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;
using System;
using System.IO;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DravaFen.Features.Stills
{
    [Obfuscation(Exclude = true)]
    public class PicturePathVM : ObservableObject, ISetting, IId
    {
        /// <summary>
        /// Copies built here have no PathService and no PropertyChanged handler; they only carry
        /// values for ApplySettingsAsync.
        /// </summary>
        [JsonConstructor]
        public PicturePathVM(int id)
        {
            Id = id;
        }

        private readonly PathService? picturePathService;
        private const string DefaultFilenameTemplate = "${HH}${mm}${ss}_${fff}";
        private const ImageFileTypes DefaultFileType = ImageFileTypes.Jpeg;

        public event EventHandler<string>? DirectoryTemplateChanged;

        public event EventHandler<string>? FilenameTemplateChanged;

        private System.IO.DirectoryInfo? baseDirectory;

        private RelayCommand? selectDirectoryCmd;
        private string? directoryTemplate = "${channelname}\\${yyyy}\\${MM}\\${dd}";

        private string filenameTemplate = DefaultFilenameTemplate;

        private ImageFileTypes fileType = DefaultFileType;

        /// <summary>
        /// Only instances built through this constructor react to their own changes and update
        /// PathService.
        /// </summary>
        public PicturePathVM(int id, PathService picturePathService) : this(id)
        {
            this.picturePathService = picturePathService;
            PropertyChanged += PicturePathVM_PropertyChanged;

        }

        public DirectoryInfo? BaseDirectory { get => baseDirectory; set => Set(ref baseDirectory, value); }
        public string? DirectoryTemplate { get => directoryTemplate; set => Set(ref directoryTemplate, value); }
        public string? FilenameTemplate { get => filenameTemplate; set => Set(ref filenameTemplate, value); }
        public ImageFileTypes FileType { get => fileType; set => Set(ref fileType, value); }
        [PrimaryKey]
        public int Id { get; set; }
        [JsonIgnore]
        public RelayCommand SelectDirectoryCmd
        {
            get
            {
                if (selectDirectoryCmd == null)
                {
                    selectDirectoryCmd = new RelayCommand(() =>
                    {
                        FolderBrowserDialog dialog = new FolderBrowserDialog();
                        // The base folder changes only when the dialog is confirmed with OK.
                        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            BaseDirectory = new DirectoryInfo(dialog.SelectedPath);
                        }
                    });
                }
                return selectDirectoryCmd;
            }
        }

        public Task ApplySettingsAsync(object clone)
        {
            // A direct cast: passing any other type throws InvalidCastException.
            PicturePathVM apply = (PicturePathVM)clone;
            // Each setter raises PropertyChanged, so on a fully built instance the path template
            // is rebuilt after each changed value.
            BaseDirectory = apply.BaseDirectory;
            DirectoryTemplate = apply.DirectoryTemplate;
            FilenameTemplate = apply.FilenameTemplate;
            FileType = apply.FileType;
            return Task.CompletedTask;
        }

        public string GetFullPathTemplate()
        {
            // Leading and trailing slashes are trimmed from both templates so Path.Combine keeps
            // the base folder; a null base directory becomes an empty first segment.
            return Path.Combine(BaseDirectory
                ?.FullName
                ?? string.Empty,
                (DirectoryTemplate ?? string.Empty)?.Trim('/', '\\'),
                (FilenameTemplate ?? string.Empty)?.Trim('/', '\\'));
        }

        private void PicturePathVM_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Assigning the default raises PropertyChanged again, and that nested call handles the
            // FilenameTemplate change. When the outer event was itself FilenameTemplate, it
            // returns to avoid repeating that work. For other properties it goes on.
            if (string.IsNullOrEmpty(FilenameTemplate))
            {
                FilenameTemplate = DefaultFilenameTemplate;
                if (e.PropertyName == nameof(FilenameTemplate))
                {
                    return;
                }
            }


            if (e.PropertyName == nameof(FilenameTemplate))
            {
                FilenameTemplateChanged?.Invoke(this, FilenameTemplate);
            }

            if (e.PropertyName == nameof(DirectoryTemplate))
            {
                DirectoryTemplateChanged?.Invoke(this, DirectoryTemplate);
            }

            // FileType changes fall outside this check, so they do not rebuild the template.
            if (picturePathService is not null)
            {
                if (!string.IsNullOrEmpty(FilenameTemplate)
                    && (e.PropertyName == nameof(BaseDirectory)
                    || (e.PropertyName == nameof(DirectoryTemplate))
                    || (e.PropertyName == nameof(FilenameTemplate))))
                {
                    picturePathService.PathTemplate = GetFullPathTemplate();
                }
            }
        }
    }
}
