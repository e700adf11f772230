using System;
using System.Diagnostics;
using System.Linq;

namespace SoldeNia.WPF.Shared.Helpers
{
    /// <summary>
    /// Finds, ends and starts processes of the operating system.
    /// </summary>
    public static class SystemCommandHelper
    {
        /// <summary>
        /// Ends every process with the given name; the current process only with
        /// <paramref name="includeCurrent"/>.
        /// </summary>
        public static void KillAllProcesses(string name, bool includeCurrent = false)
        {
            var current = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName(name).Where(p => includeCurrent || p.Id != current))
            {
                process.Kill();
            }
        }

        public static bool IsProcessRunning(string name, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Process.GetProcesses().Any(p => string.Equals(p.ProcessName, name, comparison));
        }
    }
}
