/*
 * Starts an executable directly, not through the shell, and reports a launch failure as false
 * instead of an exception.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace SoldeNia.Core.Desktop.Helpers
{
    public static class Processes
    {
        /// <summary>
        /// Starts a program; false when it could not be started.
        /// </summary>
        public static bool StartProcess(string fileName, string arguments, bool hidden)
        {
            try
            {
                var info = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = hidden,
                    WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                };
                // A null process also counts as not started.
                return Process.Start(info) != null;
            }
            catch (Win32Exception)
            {
                // Only Win32Exception, such as a program that cannot be found, becomes false.
                // Other exceptions propagate.
                return false;
            }
        }
    }
}
