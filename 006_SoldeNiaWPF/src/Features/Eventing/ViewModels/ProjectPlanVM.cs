/*
 * View model for a project-plan folder tree rooted at one chosen folder and shown through
 * RootNodes. Selecting a node sends its full path to the shared inspection directory service and
 * publishes a root-relative label through Notify. Commands create a subfolder under the selection,
 * delete a folder, export the root's subtree to Excel, and import a plan into an empty root; an
 * import is read and validated before any folder is created. RecordingStateChanged and
 * DirectorySet events from the service refresh the selected node's children. Export and import
 * show an error dialog until SetRootDirectory has filled RootNodes, and creating a folder needs a
 * selection inside that tree.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using SoldeNia.WPF.Features.Eventing.Interfaces;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Inspections.ViewModels;
using SoldeNia.WPF.Infrastructure.Overlays;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using Directory = System.IO.Directory;

namespace SoldeNia.WPF.Features.Eventing.ViewModels
{
    public sealed class ProjectPlanVM : ObservableObject, IOverlayNotifier
    {
        #region --Objects --
        /// <summary>
        /// This is the payload passed to Notify. Its one key holds the label computed by
        /// UpdateLastNotification.
        /// </summary>
        public Dictionary<string, string> LastNotification { get; } = new() { { "${ProjectPlanItem}", string.Empty } };
        public const string ProjectPlanItem = nameof(ProjectPlanItem);

        /// <summary>
        /// The selected plan item as last notified, which new events are logged under.
        /// </summary>
        public string CurrentSummaryText => LastNotification["${ProjectPlanItem}"];

        private readonly IDialogService dialogService;
        private readonly IInspectionDirectoryService recordingService;
        private RelayCommand? createDirectoryCmd;
        private RelayCommand<DirectoryNode>? deleteDirectoryCmd;
        private RelayCommand? exportTreeCmd;
        private RelayCommand? importTreeCmd;
        private DirectoryNode? selectedNode;
        private readonly DirectoryTreeExcelService directoryTreeExcelService = new();
        private readonly DirectoryTreeImportValidator directoryTreeImportValidator = new();
        private Dictionary<string, string> lastNotification = new();
        #endregion --Objects --

        #region --Collections --
        public ObservableCollection<DirectoryNode> RootNodes { get; } = [];     // Root nodes for TreeView        
        #endregion --Collections --
        private string newDirectoryName = string.Empty;

        #region --Ctors --
        public ProjectPlanVM(
            IInspectionDirectoryService recordingService,
            IDialogService dialogService)
        {
            this.recordingService = recordingService;
            this.dialogService = dialogService;
            // The handlers are lambdas attached in the constructor and are never detached here.
            // With no selection they do nothing.
            recordingService.RecordingStateChanged += (_, _) => RefreshCurrent();
            recordingService.DirectorySet += (_, _) => RefreshCurrent();
        }
        #region --Event Handlers --
        public event EventHandler<Dictionary<string, string>>? Notify;
        #endregion --Event Handlers --
        #endregion --Ctors --

        #region --Commands --
        /// <summary>
        /// Each command is built on first access and then reused. Create is enabled only while a
        /// node is selected and the new name is non-blank and valid.
        /// </summary>
        public RelayCommand CreateDirectoryCmd => createDirectoryCmd ??= new RelayCommand(CreateDirectory, CanCreateDirectory);
        public RelayCommand<DirectoryNode> DeleteDirectoryCmd => deleteDirectoryCmd ??= new RelayCommand<DirectoryNode>(DeleteDirectory);
        public RelayCommand ExportTreeCmd => exportTreeCmd ??= new RelayCommand(ExportTreeToExcel, CanExportTreeToExcel);
        public RelayCommand ImportTreeCmd => importTreeCmd ??= new RelayCommand(ImportTreeFromExcel);
        #endregion --Commands --

        #region --Helper Methods --
        private static bool ContainsInvalidFileNameChars(string name) => name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;

        /// <summary>
        /// Scans for the first child whose name is not less than the new one, ignoring case, and
        /// inserts there. For example, "charlie" goes into [Alpha, Delta] at index 1. This keeps
        /// the order sorted only if the children were already sorted.
        /// </summary>
        private static void InsertChildSorted(DirectoryNode parent, DirectoryNode child)
        {
            var insertIndex = 0;

            while (insertIndex < parent.Children.Count && string.Compare(parent.Children[insertIndex].Name, child.Name, StringComparison.OrdinalIgnoreCase) < 0) insertIndex++;
            parent.Children.Insert(insertIndex, child);
        }
        #endregion --Helper Methods --

        #region --Properties --
        [JsonIgnore]
        public string NewDirectoryName
        {
            get => newDirectoryName;
            set => SetProperty(ref newDirectoryName, value);
        }

        public DirectoryNode? SelectedNode
        {
            get => selectedNode;
            set
            {
                // SetProperty returns false for the same value, so reselecting the current node
                // causes no service call and no Notify. A cleared selection passes a null path to
                // the service.
                if (SetProperty(ref selectedNode, value))
                {
                    // propagate to shared recording service
                    recordingService.SetInspectionDirectoryAsync(selectedNode?.Directory.FullName);
                    UpdateLastNotification();
                    RefreshCurrent();
                }
            }
        }
        #endregion --Properties --

        public RelayCommand<string> SetRootDirectoryCmd => new(SetRootDirectory);

        /// <summary>
        /// Replaces the whole tree with a single root, loads its children, and starts it expanded
        /// with nothing selected. A blank or missing path leaves the current tree unchanged.
        /// </summary>
        public void SetRootDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var dir = new DirectoryInfo(path);
            if (!dir.Exists) return;

            RootNodes.Clear();
            var root = new DirectoryNode(dir);
            root.LoadChildren();
            root.IsExpanded = true;
            RootNodes.Add(root);
            // A node of the old tree must not stay selected as the create target or notified path.
            SelectedNode = null;
            // With SelectedNode now null, UpdateLastNotification reduces the label to the root
            // folder's name and raises Notify.
            LastNotification.Update("${ProjectPlanItem}", root?.Directory.Name ?? string.Empty);
            UpdateLastNotification();
            // Export's CanExecute reads RootNodes.Count, which the command does not observe, so it
            // is re-queried by hand.
            ExportTreeCmd.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Drops the first segment of the split path and matches each remaining segment exactly,
        /// case-sensitively, against children, starting from the first root's children. A miss
        /// selects the root and returns false. Children loaded during the walk stay loaded.
        /// </summary>
        public bool TrySelectDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;

            var separator = Path.DirectorySeparatorChar;
            var segments = path.Split(separator).Skip(1); // Skip driver letter
            var current = RootNodes.FirstOrDefault();
            if (current is null) return false;
            // A path still containing "${" is rejected without changing the selection.
            if (path.Contains("${")) return false;

            foreach (var segment in segments)
            {
                current.LoadChildren();
                var child = current.Children.FirstOrDefault(child => child.Name == segment);
                if (child is null)
                {
                    SelectedNode = RootNodes.FirstOrDefault();
                    SelectedNode?.IsSelected = true;
                    return false;
                }

                current = child;
            }

            // The second pass walks the chain the first pass already confirmed, so every lookup
            // succeeds, and it expands each node on the way down.
            current = RootNodes.FirstOrDefault();
            foreach (var segment in segments)
            {
                var child = current.Children.FirstOrDefault(child => child.Name == segment);
                child.IsExpanded = true;
                current = child;
            }
            // Setting the property also pushes the path to the service and raises Notify.
            SelectedNode = current;
            SelectedNode.IsSelected = true;
            return true;
        }
        /// <summary>
        /// Rejects any name containing a character from Path.GetInvalidFileNameChars, path
        /// separators among them.
        /// </summary>
        private bool CanCreateDirectory() => SelectedNode is not null && !string.IsNullOrWhiteSpace(NewDirectoryName) && !ContainsInvalidFileNameChars(NewDirectoryName);

        private bool CanExportTreeToExcel() => RootNodes.Count > 0;

        private void CreateDirectory()
        {
            // The CanExecute checks are repeated because Execute can run without them.
            if (SelectedNode is null || string.IsNullOrWhiteSpace(NewDirectoryName)) return;

            var directoryName = NewDirectoryName.Trim();
            var fullPath = Path.Combine(SelectedNode.Directory.FullName, directoryName);
            // A full path of 260 characters or more is skipped silently. For example, a
            // 250-character parent plus a separator plus a 9-character name is exactly 260, so
            // nothing is created.
            if (fullPath.Length >= 260) return;
            // An existing folder leaves both the disk and the selection unchanged.
            if (Directory.Exists(fullPath)) return;

            // Create New NODE on the FileSystem
            var createdDirectory = Directory.CreateDirectory(fullPath);
            // Check if it already exists within the current node.Children
            var existingNode = SelectedNode.Children.FirstOrDefault(x => string.Equals(x.Directory.FullName, createdDirectory.FullName, StringComparison.OrdinalIgnoreCase));
            // Create New Directory Node to add
            var newNode = existingNode ?? new DirectoryNode(createdDirectory);
            // if it not already exists, insert in alphabetical order
            if (existingNode is null) InsertChildSorted(SelectedNode, newNode);

            // Expand the parent
            SelectedNode.IsExpanded = true;
            // Update IsSelected State
            if (SelectedNode != null) SelectedNode.IsSelected = false;
            newNode.IsSelected = true;
            // Set Active Directory for Recordings
            SelectedNode = newNode;
        }

        /// <summary>
        /// Clears the node's children, deletes the folder and everything in it, then refreshes
        /// every root so the node disappears from the tree. If Directory.Delete throws, the refresh
        /// does not run.
        /// </summary>
        private void DeleteDirectory(DirectoryNode? d)
        {
            if (d is null) return;
            d.Children.Clear();
            var fullPath = d.Directory.FullName;
            if (Directory.Exists(fullPath)) Directory.Delete(fullPath, true);  // Deletes from FileSystem
            foreach (var childNode in RootNodes) childNode.RefreshChildren();  // Runs GUi Refresh
        }

        /// <summary>
        /// Only the root's children are exported, so the root folder's name never appears. Import
        /// pairs with this by passing the root path as the base for top-level names.
        /// </summary>
        private void ExportTreeToExcel()
        {
            if (RootNodes.Count == 0) {
                dialogService.Show(
                    $"You must set a root directory before exporting a Project Plan. Please set a root directory and try again.",
                    $"Export Failed",
                    MessageBoxButton.OK);
                return;
            }

            if(RootNodes[0].Children.Count == 0)
            {
                dialogService.Show(
                    $"You cannot export a Project Plan without any tasks or assets. Please add and try again.",
                    $"Export Failed",
                    MessageBoxButton.OK);
                return;
            }
            var dialog = new SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                FileName = "Project Plan.xlsx"
            };

            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
                return;
            directoryTreeExcelService.Export(dialog.FileName, RootNodes[0].Children  );
        }

        private void ImportTreeFromExcel()
        {
            // An import needs a root to write into, and the root must have no non-null children.
            if (RootNodes.Count == 0) {
                dialogService.Show(
                    $"You must set a root directory before importing a Project Plan. Please set a root directory and try again.",
                    $"Import Failed",
                    MessageBoxButton.OK);
                return; 
            }

            var existingRootNode = RootNodes[0];
            bool hasExistingChildren = existingRootNode.Children.Any(x => x is not null);
            if (hasExistingChildren)
            {
                dialogService.Show(
                    $"You cannot import a Project Plan in a folder with an existing one. Please choose an empty folder and try again.",
                    $"Import Failed",
                    MessageBoxButton.OK);
                return;
            }


            var dialog = new OpenFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
                return;

            IEnumerable<DirectoryNode> nodes;
            try
            {
                // The root's full path becomes the base for top-level names, so they resolve
                // inside the root folder. Any exception from reading the file ends the import with
                // its message shown.
                nodes = directoryTreeExcelService.ImportValidated(
                    dialog.FileName,
                    existingRootNode.Directory.FullName);
            }catch (Exception ex)
            {
                var message = ex.Message;
                // A message containing "exceeds 260" is replaced with one short, fixed sentence.
                if (message.Contains("exceeds 260")) message = $"Path exceeds 260 characters.";
                dialogService.Show(
                    message,
                    $"Import Failed",
                    MessageBoxButton.OK);
                return;
            }

            // The imported tree is checked against the root before anything is created, so a
            // failed validation changes nothing on disk.
            var validationResult = directoryTreeImportValidator.Validate(
                nodes,
                existingRootNode.Directory.FullName);
           
            if (!validationResult.IsValid)
            {
                // Shows at most ten errors. If any shown error mentions "exceeds 260", the whole
                // text becomes the fixed sentence. With 12 errors, the first ten are joined and
                // "..." is appended on a new line.
                var errors = string.Join(Environment.NewLine, validationResult.Errors.Take(10));
                if (errors.Contains("exceeds 260")) errors = $"Path exceeds 260 characters.";
                if (validationResult.Errors.Count > 10) errors += Environment.NewLine + "...";
                dialogService.Show(
                    errors,
                    $"Import Failed",
                    MessageBoxButton.OK);
                return;
            }

            // Folders are created one top-level node at a time. The root is then refreshed,
            // expanded and selected, which sends its path to the service and raises Notify.
            foreach (var node in nodes.Where(x => x is not null))
            {
                DirectoryTreeExcelService.CreateDirectoriesFromPlan(node);
            }
            existingRootNode.RefreshChildren();
            existingRootNode.IsExpanded = true;
            SelectedNode = existingRootNode;
            ExportTreeCmd.RaiseCanExecuteChanged();
        }

        private void RefreshCurrent() => SelectedNode?.RefreshChildren();

        private void RefreshTree() => SetRootDirectory(RootNodes.First().Directory.FullName);

        /// <summary>
        /// Removes the root's full path from the selected path and prefixes the root's name. With
        /// root C:\Plans and selection C:\Plans\Site\Pump, the label is "Plans\Site\Pump". With no
        /// selection, it is just "Plans". The same dictionary instance is sent on every Notify.
        /// </summary>
        private void UpdateLastNotification()
        {
            var rootPath = RootNodes.FirstOrDefault()?.Directory.FullName ?? string.Empty;
            var rootName = RootNodes.FirstOrDefault()?.Directory.Name ?? string.Empty;
            var relativePath = rootName + selectedNode?.Directory.FullName.Replace(rootPath, string.Empty) ?? string.Empty;
            LastNotification.Update("${ProjectPlanItem}", relativePath);
            Notify?.Invoke(this, LastNotification);
        }
    }
}
