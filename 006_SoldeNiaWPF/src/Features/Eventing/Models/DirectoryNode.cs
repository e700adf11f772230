/*
 * Lazily builds a folder tree for a tree view: each node wraps a DirectoryInfo and fills Children
 * with its subfolders, sorted by name, at most once until RefreshChildren resets that. A node
 * built through the public constructor reads one level at once, while the child nodes it creates
 * read nothing. Expanding a node loads its children and then each child's own subfolders, which
 * gives those children their expanders. Folders that cannot be enumerated are skipped without
 * error, leaving an empty or partly filled list.
 */
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    public sealed class DirectoryNode : ObservableObject
    {
        private bool hasLoadedChildren;
        private bool isExpanded;
        private bool isSelected;

        public DirectoryNode(DirectoryInfo directory)
            : this(directory, true)
        {
        }

        private DirectoryNode(DirectoryInfo directory, bool loadChildren)
        {
            this.Directory = directory ?? throw new ArgumentNullException(nameof(directory));
            this.Children = new ObservableCollection<DirectoryNode>();

            // This creates the expander for the node.
            if (loadChildren)
            {
                this.LoadChildren();
            }
        }

        public ObservableCollection<DirectoryNode> Children { get; }

        public DirectoryInfo Directory { get; }

        public bool IsExpanded
        {
            get => this.isExpanded;
            set
            {
                // Set returns true only when the value changes, so loading runs on each change to
                // expanded and never on collapse.
                if (this.Set(ref this.isExpanded, value) && value)
                {
                    this.LoadChildren();
                    this.LoadGrandchildren();
                }
            }
        }

        public bool IsSelected
        {
            get => this.isSelected;
            set => this.Set(ref this.isSelected, value);
        }

        public string Name =>
            !string.IsNullOrWhiteSpace(this.Directory.Name)
                ? this.Directory.Name
                : this.Directory.FullName;

        public void LoadChildren()
        {
            if (this.hasLoadedChildren)
            {
                return;
            }

            // Marked before enumerating, so a folder that throws is not retried on each later
            // expand; only RefreshChildren clears the flag.
            this.hasLoadedChildren = true;
            this.Children.Clear();

            try
            {
                IEnumerable<DirectoryInfo> subDirectories = this.Directory
                    .EnumerateDirectories()
                    .OrderBy(x => x.Name);

                foreach (DirectoryInfo subDirectory in subDirectories)
                {
                    // Passing false keeps construction from recursing through the whole disk.
                    this.Children.Add(new DirectoryNode(subDirectory, false));
                }
            }
            catch
            {
                // Keep the drive visible, but skip unreadable folders.
            }
        }

        public void RefreshChildren()
        {
            this.hasLoadedChildren = false;
            this.LoadChildren();

            if (this.isExpanded)
            {
                this.LoadGrandchildren();
            }
        }

        /// <summary>
        /// An expanded node's children read their own subfolders, so each shows its expander.
        /// </summary>
        private void LoadGrandchildren()
        {
            foreach (DirectoryNode child in this.Children)
            {
                child.LoadChildren();
            }
        }
    }
}
