using SoldeNia.WPF.Infrastructure.Communication;
using System;
using System.IO;
using System.Timers;
using System.Linq;
using System.Diagnostics;
using System.Windows;

namespace SoldeNia.Core.Desktop
{
    /// <summary>
    /// A class for managing a child application from within SymeBex.
    /// </summary>
    public class SoldeNiaApp : IDisposable
    {
        private string channel;
        private int instance;
        private Process myProc;

        public SoldeNiaApp(string filename)
        {
            Filename = filename;
            Title = Path.GetFileNameWithoutExtension(filename);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SoldeNiaApp"/> class.
        /// This method disposes the child process, if any.
        /// </summary>
        ~SoldeNiaApp() => Dispose();

        /// <summary>
        /// Gets or sets the filename of the child application.
        /// </summary>
        public string Filename { get; set; }
        /// <summary>
        /// Gets or sets the name of the child application.
        /// </summary>
        public string Title { get; set; }
        public int Instance
        {
            get
            {
                return instance;
            }
            set
            {
                instance = value;
                // The channel is rebuilt from the current Title, so Title must be set before
                // Instance; for example "Viewer" and 2 give "Viewer_2".
                Channel = Title + "_" + Instance;
            }
        }
        public string Channel { get => channel; private set => channel = value; }
        #region Methods
        /// <summary>
        /// Runs the program
        /// </summary>
        public void Run()
        {
            ProcessStartInfo start = new ProcessStartInfo()
                { FileName = Filename, Arguments = '\"' + Channel + '\"' };
            myProc = new Process() { StartInfo = start };
            try
            {
                myProc.Start();
            }
            catch { }
        }
        /// <summary>
        /// Ends the program
        /// </summary>
        public void Kill()
        {
            // Asks the main window to close instead of ending the process; a program without a
            // window keeps running.
            myProc.CloseMainWindow();
        }

        public void Dispose()
        {
            myProc?.Dispose();
        }
        #endregion
    }
}
