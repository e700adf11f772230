/*
 * Models a remote folder tree by name only: each node knows its parent, and a path is rebuilt by
 * walking up to the topmost node and prefixing its Root, joined with backslashes. Child lists are
 * replaced in name order through SetSubdirectories or grown by AddSubdirectory, which skips a name
 * already present. Two comparers let callers treat nodes as equal by name or by full path.
 */
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    public class RemoteDirectoryInfo : ObservableObject
    {
        public string FullName => GetFullPath();

        public bool IsExpanded { get; set; }
        public string Name { get; set; } = "New Directory";
        public RemoteDirectoryInfo? Parent { get; set; }

        public string ParentFullName
        {
            get
            {
                if (this.Parent == null)
                {
                    // A node without a parent removes "\Name" from its own path, e.g. FullName
                    // "D:\logs" gives "D:".
                    return this.FullName.Replace("\\" + this.Name, string.Empty);
                }

                return Parent.FullName;
            }
        }

        public string Root { get; set; } = string.Empty;

        public ObservableCollection<RemoteDirectoryInfo> SubDirectories { get; } = [];

        public void AddSubdirectory(RemoteDirectoryInfo dir)
        {
            // Parent is set even when a sibling with the same name already exists and the node is
            // not added.
            dir.Parent = this;
            if (!this.SubDirectories.Any(d => d.Name == dir.Name)) this.SubDirectories.Add(dir);
        }

        public string GetFullPath()
        {
            string name = this.Name.Trim('\\').Trim('/');
            if (this.Parent == null)
            {
                // Slashes are trimmed from both ends of Root and Name before joining, and the
                // final trim drops a leading separator when Root is empty: Root "" with Name
                // "logs" gives "logs", and a child "a" then gives "logs\a".
                return (this.Root.Trim('\\').Trim('/') + "\\" + name).Trim('\\');
            }
            else
            {
                return (this.Parent.GetFullPath() + "\\" + name).Trim('\\');
            }
        }

        public void SetSubdirectories(IEnumerable<RemoteDirectoryInfo> dirs)
        {
            var newSubDirs = dirs.OrderBy(d => d.Name).ToList();
            newSubDirs.ForEach(d => d.Parent = this);
            this.SubDirectories.MakeEqualTo(newSubDirs);
            this.RaisePropertyChanged(nameof(SubDirectories));
        }

        public void SetSubdirectories(IEnumerable<string> dirs)
        {
            var newSubDirs = dirs.OrderBy(d => d).Select(d => new RemoteDirectoryInfo() { Name = d, Parent = this });
            this.SubDirectories.MakeEqualTo(newSubDirs);
            this.RaisePropertyChanged(nameof(SubDirectories));
            this.SetSubdirectories(newSubDirs);
        }
    }

    public class RemoteDirectoryInfoNameComparer : IEqualityComparer<RemoteDirectoryInfo>
    {
        public bool Equals(RemoteDirectoryInfo? x, RemoteDirectoryInfo? y)
        {
            return x?.Name == y?.Name;
        }

        public int GetHashCode(RemoteDirectoryInfo obj)
        {
            return obj.Name?.GetHashCode() ?? 0;
        }
    }

    public class RemoteDirectoryInfoPathComparer : IEqualityComparer<RemoteDirectoryInfo>
    {
        public bool Equals(RemoteDirectoryInfo? x, RemoteDirectoryInfo? y)
        {
            return x?.GetFullPath() == y?.GetFullPath();
        }

        public int GetHashCode(RemoteDirectoryInfo obj)
        {
            return obj.GetFullPath().GetHashCode();
        }
    }
}
