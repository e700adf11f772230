using DravaFen.Features.Data;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using System;
using System.IO;

namespace DravaFen.Services
{
    /// <summary>
    /// One place for a channel's storage: the base directory and the directory template go to its
    /// recorder, its stills and its data log; the filename template to the recorder and the stills.
    /// </summary>
    public class SCIPathSourceService(SoldeNiaRecorder recorder, PicturePathVM picturePathVM, DataLoggingVM dataLoggingVM)
    {
        private DirectoryInfo baseDirectory;
        private string directoryTemplate;
        private string filenameTemplate;

        public event EventHandler<DirectoryInfo> BaseDirectoryChanged;
        public event EventHandler<string> DirectoryTemplateChanged;
        public event EventHandler<string> FilenameTemplateChanged;

        /// <summary>
        /// A directory with the same full path as the current one changes nothing and raises no event.
        /// </summary>
        public void SetBaseDirectory(DirectoryInfo value)
        {
            if (value?.FullName == baseDirectory?.FullName)
            {
                return;
            }
            baseDirectory = value;
            recorder.SetDirectory(value);
            picturePathVM.BaseDirectory = value;
            dataLoggingVM.Directory = value;
            BaseDirectoryChanged?.Invoke(this, value);
        }

        public void SetDirectoryTemplate(string value)
        {
            if (directoryTemplate == value)
            {
                return;
            }
            directoryTemplate = value;
            recorder.DirectoryTemplate = value;
            picturePathVM.DirectoryTemplate = value;
            dataLoggingVM.DirectoryTemplate = value;
            DirectoryTemplateChanged?.Invoke(this, value);
        }

        public void SetFilenameTemplate(string value)
        {
            if (filenameTemplate == value)
            {
                return;
            }
            filenameTemplate = value;
            recorder.FilenameTemplate = value;
            picturePathVM.FilenameTemplate = value;
            FilenameTemplateChanged?.Invoke(this, value);
        }
    }
}
