/*
 * Shows the file most recently written by an IFileWriter as overlay text. The text is recomputed
 * whenever the writer reports a new file and whenever ShowFile or ShowPath changes, and the
 * constructor calls the handler once so the current file shows from the start.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Interfaces;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using System;
using System.IO;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class FileNameVM : TextVM
    {
        private const string errorString = "Error: Invalid File Path";
        private const string fileNotSetString = "File Not Set";
        private IFileWriter fileWriter;

        private bool showFile = true;
        private bool showPath = false;

        public FileNameVM(string id, ISettingsService settings, IFileWriter fileWriter, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {
            this.fileWriter = fileWriter;
            fileWriter.LastWrittenFileChanged += FileWriter_LastWrittenFileChanged;
            FileWriter_LastWrittenFileChanged(this, fileWriter?.LastWrittenFile);
        }

        [Savable]
        public bool ShowFile { get => showFile; set { if (Set(ref showFile, value)) { FileWriter_LastWrittenFileChanged(fileWriter, fileWriter.LastWrittenFile); } } }

        [Savable]
        public bool ShowPath { get => showPath; set { if (Set(ref showPath, value)) { FileWriter_LastWrittenFileChanged(fileWriter, fileWriter.LastWrittenFile); } } }

        [OverlayPropertyType(OverlayPropertyTypes.Text)]
        public string TextOverlay { get => textOverlay; set => Set(ref textOverlay, value); }

        private void FileWriter_LastWrittenFileChanged(object sender, string e)
        {
            if (string.IsNullOrWhiteSpace(e))
            {
                // A null, empty or whitespace-only path shows the "File Not Set" text instead.
                TextOverlay = fileNotSetString;
                return;
            }

            if (!Uri.IsWellFormedUriString(e, UriKind.RelativeOrAbsolute))
            {
                TextOverlay = errorString;
            }

            var temp = string.Empty;
            if (ShowPath)
            {
                // For "C:\logs\run1.csv", path only gives "C:\logs\", both gives
                // "C:\logs\run1.csv", and neither gives an empty string.
                temp += Path.GetDirectoryName(e);
                temp += "\\";
            }

            if (ShowFile)
            {
                temp += Path.GetFileName(e);
            }

            TextOverlay = temp;
        }
    }
}
