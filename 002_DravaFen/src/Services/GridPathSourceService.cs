/*
 * Holds the three parts of a picture path: base directory, directory template and filename
 * template. After each change it pushes their combination into PathService.PathTemplate and then
 * raises that part's changed event. Each setter ignores a value equal to the current one, so
 * neither the template nor the event is touched in that case.
 */
using DravaFen.Features.Stills;
using System;
using System.IO;

namespace DravaFen.Services
{
    public class GridPathSourceService(PathService picturePathService)
    {
        private readonly PathService picturePathService = picturePathService;
        private string? baseDirectory;
        private string? directoryTemplate;
        private string? filenameTemplate;

        public string BaseDirectory
        {
            get => baseDirectory ?? string.Empty;
        }

        public string DirectoryTemplate
        {
            get => directoryTemplate ?? string.Empty;
        }

        public string FilenameTemplate
        {
            get => filenameTemplate ?? string.Empty;
        }

        public string GetFullPathTemplate()
        {
            // Slashes are trimmed from the templates because Path.Combine drops everything before
            // a rooted part. Example: base "D:\Pics", directory "/Run1/" and filename "shot.jpg"
            // give "D:\Pics\Run1\shot.jpg".
            return Path.Combine(    baseDirectory ?? string.Empty,
                                    (directoryTemplate ?? string.Empty).Trim(['/', '\\']),
                                    (filenameTemplate ?? string.Empty).Trim(['/','\\']));
        }

        public event EventHandler<DirectoryInfo>? BaseDirectoryChanged;
        public event EventHandler<string>? DirectoryTemplateChanged;
        public event EventHandler<string>? FilenameTemplateChanged;

        public void SetBaseDirectory(DirectoryInfo value)
        {
            // Compared by full path, so two DirectoryInfo objects for the same folder count as
            // unchanged.
            if (baseDirectory == value.FullName)
            {
                return;
            }
            baseDirectory = value.FullName;
            // The template is updated before the event fires, so handlers already see the new
            // path.
            picturePathService.PathTemplate = GetFullPathTemplate();
            BaseDirectoryChanged?.Invoke(this, value);
        }

        public void SetDirectoryTemplate(string value)
        {
            if (directoryTemplate == value)
            {
                return;
            }
            directoryTemplate = value;
            picturePathService.PathTemplate = GetFullPathTemplate();
            DirectoryTemplateChanged?.Invoke(this, value);
        }

        public void SetFilenameTemplate(string value)
        {
            if (filenameTemplate == value)
            {
                return;
            }
            filenameTemplate = value;
            picturePathService.PathTemplate = GetFullPathTemplate();
            FilenameTemplateChanged?.Invoke(this, value);
        }
    }
}
