/*
 * Backs a wizard for creating or reopening an inspection folder. The user sets a name and a parent
 * directory, and each setter recomputes name validity, whether the target folder already exists,
 * and the overall IsValid flag. CreateCmd is enabled only when the name is valid, a directory is
 * chosen and the target does not exist yet. CreateCmd and OpenExistingCmd both end in Start, which
 * creates the folder if needed, updates its access time, sets DataFinishedSlide to 8 and raises
 * InspectionOpening. ClearCmd resets the inputs and sets the slide back to 6.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Diagnostics;
using System.IO;

namespace SoldeNia.Standard.Inspections.ViewModels
{
    public class InspectionWizardVM : ObservableObject
    {
        public event EventHandler<DirectoryInfo> InspectionOpening;
        RelayCommand clearCmd;
        RelayCommand createCmd;
        DirectoryInfo inspectionDirectory;
        bool inspectionFileExists;

        string inspectionName;

        bool isInspectionNameValid;
        bool isLoading;
        bool isValid;
        RelayCommand<DirectoryInfo> openExistingCmd;
        RelayCommand openFolderCmd;
        RelayCommand<DirectoryInfo> setDirectoryCmd;
        RelayCommand validateInspectionCmd;
        /// <summary>
        /// Starts at 6; ClearCmd restores 6 and Start sets 8.
        /// </summary>
        int dataFinishedSlide = 6;
        public RelayCommand ClearCmd
        {
            get
            {
                return clearCmd ?? (clearCmd = new RelayCommand(() =>
                {
                    InspectionName = string.Empty;
                    InspectionDirectory = null;
                    IsInspectionNameValid = false;
                    DataFinishedSlide = 6;
                }, false));
            }
        }
        
        
        public RelayCommand CreateCmd
        {
            get
            {
                return createCmd ?? (createCmd = new RelayCommand (() =>
                {
                    // The target is the chosen directory combined with the name. For example,
                    // directory C:\Data and name Site1 give C:\Data\Site1.
                    Start(new DirectoryInfo(InspectionFile));
                }, () => InspectionDirectory != null && IsInspectionNameValid && !InspectionFileExists));
            }
        }
        
        public int DataFinishedSlide
        {
            get => dataFinishedSlide;
            private set => Set(nameof(DataFinishedSlide), ref dataFinishedSlide, value);
        }
        
        public DirectoryInfo InspectionDirectory
        {
            get => inspectionDirectory;
            private set
            {
                // Existence and IsValid are recomputed only when the directory actually changes
                // and a name is already set. With an empty name they keep their previous values.
                if (Set(nameof(InspectionDirectory), ref inspectionDirectory, value) && !String.IsNullOrEmpty(inspectionName))
                {
                    // The target is checked as a directory, because an inspection is a folder
                    // named after the inspection.
                    InspectionFileExists = Directory.Exists(InspectionFile);
                    IsValid = IsInspectionNameValid && InspectionDirectory != null
                        && InspectionDirectory.Exists && !InspectionFileExists;
                }
            }
        }
        
        /// <summary>
        /// Requires InspectionDirectory and InspectionName to be non-null; otherwise this getter
        /// throws.
        /// </summary>
        public string InspectionFile => Path.Combine(InspectionDirectory.FullName, InspectionName);
        
        public bool InspectionFileExists
        {
            get => inspectionFileExists;
            private set => Set(nameof(InspectionFileExists), ref inspectionFileExists, value);
        }
        
        public string InspectionName
        {
            get => inspectionName;
            set
            {
                if (Set(nameof(InspectionName), ref inspectionName, value))
                {
                    // The name is valid only if it is non-empty and Paths.IsLegalFileOrFolderName
                    // accepts it under the UNIX rules with the final flag set to true.
                    IsInspectionNameValid = !String.IsNullOrEmpty(InspectionName) &&
                        SoldeNia.WPF.Infrastructure.Communication.Paths
                        .IsLegalFileOrFolderName(InspectionName, SoldeNia.WPF.Infrastructure.Communication.FileSystem.UNIX, true);
                    // Without a directory, only name validity is updated. Existence and IsValid
                    // are recomputed once SetDirectoryCmd supplies a directory.
                    if (InspectionDirectory != null)
                    {
                        InspectionFileExists = Directory.Exists(InspectionFile);
                        IsValid = IsInspectionNameValid && InspectionDirectory != null
                            && InspectionDirectory.Exists && !InspectionFileExists;
                    }
                }
            }
        }
        
        public bool IsInspectionNameValid
        {
            get => isInspectionNameValid;
            private set => Set(nameof(IsInspectionNameValid), ref isInspectionNameValid, value);
        }
        
        public bool IsLoading
        {
            get => isLoading;
            set => Set(nameof(IsLoading), ref isLoading, value);
        }
        
        public bool IsValid
        {
            get => isValid;
            set => Set(nameof(IsValid), ref isValid, value);
        }
        
        public RelayCommand<DirectoryInfo> OpenExistingCmd
        {
            get
            {
                return openExistingCmd ?? (openExistingCmd = new RelayCommand<DirectoryInfo>(path =>
                {
                    // The name is set before the directory so that the directory setter sees a
                    // non-empty name and recomputes existence and IsValid. The path parameter must
                    // be non-null.
                    InspectionName = path.Name;
                    InspectionDirectory = path;
                    Start(path);
                }, false));
            }
        }
        public RelayCommand OpenFolderCmd
        {
            get
            {
                return openFolderCmd ?? (openFolderCmd = new RelayCommand(() =>
                {
                    // Opens the parent directory in Windows Explorer, not the inspection folder
                    // itself. InspectionDirectory must be set.
                    Process.Start("explorer.exe", InspectionDirectory.FullName);
                }, false));
            }
        }
        public RelayCommand<DirectoryInfo> SetDirectoryCmd
        {
            get
            {
                return setDirectoryCmd ?? (setDirectoryCmd = new RelayCommand<DirectoryInfo>(d =>
                {
                    InspectionDirectory = d;
                }, false));
            }
        }
        public RelayCommand ValidateInspectionCmd
        {
            get
            {
                // Executing this command does nothing; it only reports IsValid through CanExecute.
                return validateInspectionCmd ?? (validateInspectionCmd = new RelayCommand(() =>
                {
                }, () => IsValid));
            }
        }

        public void Start(DirectoryInfo path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // Create the folder if it doesn't exist
            if (!Directory.Exists(path.FullName))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(path.FullName);
            }

            // Update the last access time of the folder
            Directory.SetLastAccessTime(path.FullName, DateTime.Now);

            // IsLoading is only set to true in this class; its setter is public, so other code can
            // clear it.
            IsLoading = true;
            DataFinishedSlide = 8;

            // Raised after the folder is known to exist, so handlers can open it directly.
            InspectionOpening?.Invoke(this, path);
        }
    }
}
