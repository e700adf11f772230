/*
 * Lists output device names: each renderer device from a shared MLiveClass, with " Output" added,
 * and optionally each screen converted through Strings.DisplayToMonitor. GetValidOutputs keeps
 * only names that contain either of the two listed substrings, ignoring case, so a renderer named
 * "X" passes as "X Output" only if it matches. The iterators are lazy, so devices are queried on
 * each enumeration.
 */
using MPLATFORMLib;
using SoldeNia.WPF.Infrastructure.Communication;
using System.Collections;

namespace SymeBex.DVR.Helpers
{
    public static class OutputHelper
    {
        public static IEnumerable<string> GetValidOutputs(bool includeMonitors = true) =>
            GetDeviceNames(includeMonitors).Where(d => (d.IndexOf("decklink", StringComparison.OrdinalIgnoreCase) >= 0) || (d.IndexOf("monitor", StringComparison.OrdinalIgnoreCase) >= 0));

        private static IEnumerable<string> GetDeviceNames(bool includeMonitors)
        {
            // The count is read once per enumeration; each name at an index gets the " Output"
            // suffix before it is yielded.
            Renderer.DeviceGetCount(0, "renderer", out var count);
            for (var i = 0; i < count; i++)
            {
                Renderer.DeviceGetByIndex(0, "renderer", i, out var deviceNameAtIndex, out _);
                deviceNameAtIndex += " Output";
                yield return deviceNameAtIndex;
            }

            if (includeMonitors)
            {
                foreach (var monitor in GetMonitors())
                {
                    yield return monitor;
                }
            }
        }

        private static IEnumerable<string> GetMonitors()
        {
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                yield return Strings.DisplayToMonitor(screen.DeviceName);
            }
        }

        /// <summary>
        /// A single static instance, created before first use and shared by every query.
        /// </summary>
        private static readonly MLiveClass Renderer = new();
    }
}
