/*
 * Watches a folder and its subfolders for created and changed files, and raises LimitExceeded when
 * the files directly inside the folder add up to more than GBLimit gigabytes. SetFolder has to be
 * called before any event can arrive: it points the FileSystemWatcher at the folder and turns
 * raising on only when the folder exists. Every change or creation re-sums the sizes, so
 * LimitExceeded can fire again and again while the folder stays over the limit.
 */
using System;
using System.IO;
using System.Linq;

namespace SymeBex.DVR.Services
{
    public class FolderWatcherService
    {
        public float GBLimit { get; set;} = 100;
        public event EventHandler LimitExceeded;
        
        private readonly FileSystemWatcher watcher;
        private DirectoryInfo folder;

        public FolderWatcherService()
        {
            watcher = new FileSystemWatcher
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                IncludeSubdirectories = true
            };

            watcher.Changed += Watcher_Changed;
            watcher.Created += Watcher_Changed;
        }

        public DirectoryInfo FolderToWatch => folder;

        public void SetFolder(DirectoryInfo folder)
        {
            this.folder = folder;
            // A null or missing folder switches raising off and leaves the previous Path on the
            // watcher.
            if (folder?.Exists == true)
            {
                watcher.Path = folder.FullName;
                watcher.EnableRaisingEvents = true;
            }
            else
            {
                watcher.EnableRaisingEvents = false;
            }
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // The folder can vanish after SetFolder, so it is checked again on every event.
            if (folder?.Exists != true)
            {
                return;
            }

            // Any exception from listing or sizing the files is swallowed, so that one change is
            // simply skipped.
            try
            {
                var directoryAllFiles = folder.GetFiles();
                // Only top-level files are summed, and the total is divided by 1e9. Example:
                // 150,000,000,000 bytes gives 150, which is over the default 100, so the event
                // fires.
                var directoryGB = directoryAllFiles.Sum(f => f.Length) / 1e9;
                if (directoryGB > GBLimit)
                {
                    LimitExceeded?.Invoke(this, EventArgs.Empty);
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
