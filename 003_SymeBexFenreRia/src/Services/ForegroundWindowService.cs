/*
 * Lists top-level windows through Win32 calls and brings a chosen one to the front. GetWindows
 * returns a map from handle to title, keeping only windows that are visible, have a non-empty
 * title, carry both the visible and caption style bits, and are neither the shell window nor a
 * window titled like this application's main window. GetWindowsAsync logs and then runs the same
 * enumeration synchronously. An exception caught around the enumeration is logged, and whatever
 * was collected up to that point is returned. The title check reads Application.Current.MainWindow
 * inside the callback, so a running WPF application with a main window is required.
 */
using SoldeNia.WPF.Infrastructure.Logging;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace SymeBex.FenreRia.Services
{
    public class ForegroundWindowService : IWindowGrabber
    {
        private readonly ILogger logger;

        public ForegroundWindowService(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Callback signature for EnumWindows: returning true asks Windows to continue, false to
        /// stop; the lambda below returns true on every path, so every top-level window is visited.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        [DllImport("USER32.DLL")]
        private static extern bool EnumWindows(EnumWindowsProc enumFunc, int lParam);

        [DllImport("USER32.DLL")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(nint hWnd, int nIndex);

        [DllImport("USER32.DLL")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("USER32.DLL")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("USER32.DLL")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public IDictionary<IntPtr, string> GetWindows()
        {
            logger.LogAsync($"Getting shell window");
            // Keyed by window handle and written through the indexer, so a handle reported twice
            // keeps only its last title.
            Dictionary<IntPtr, string> windows = new Dictionary<IntPtr, string>();

            try
            {
                IntPtr shellWindow = GetShellWindow();
                EnumWindows((hWnd, lParam) =>
                {
                // skip the shell (desktop) window
                if (hWnd == shellWindow)
                    {
                        return true;
                    }
                // check if window is visible
                if (!IsWindowVisible(hWnd))
                    {
                        return true;
                    }

                    int length = 0;
                    try
                    {
                        length = GetWindowTextLength(hWnd);
                    }
                    catch (Win32Exception)
                    {
                        length = 0;
                    }

                if (length == 0)
                    {
                        return true;
                    }

                if (!IsAppWindow(hWnd))
                    {
                        return true;
                    }

                    // The count passed is length + 1 to leave room for the terminating null, so a
                    // five-character title such as "Notes" is read with a count of six.
                    StringBuilder builder = new StringBuilder(length);
                    try
                    {
                        GetWindowText(hWnd, builder, length + 1);
                    }
                    catch (Win32Exception)
                    {
                        return true;
                    }
                // check if window title is same as application mainwindow. User shouldn't be able to stream themselves.
                if (builder.ToString() == Application.Current.MainWindow.Title)
                    {
                        return true;
                    }

                    windows[hWnd] = builder.ToString();
                    return true;
                }, 0);
            }
            catch
            {
                logger.LogAsync($"Get windows failed");
            }

            return windows;
        }

        /// <summary>
        /// The enumeration itself is not asynchronous; it runs on whatever thread resumes after the
        /// log call.
        /// </summary>
        public async Task<IDictionary<IntPtr, string>> GetWindowsAsync()
        {
            await logger.LogAsync($"Getting windows");
            return GetWindows();
        }

        /// <summary>
        /// A minimized window is only restored with ShowWindow and is not also made foreground; a
        /// window that is not minimized is only passed to SetForegroundWindow.
        /// </summary>
        public async Task SetForegroundWindowAsync(nint hWnd)
        {
            await logger.LogAsync($"Setting foreground window");

            if (IsIconic(hWnd))
            {
                ShowWindow(hWnd, 1); // SW_SHOWNORMAL
            }
            else
            {
                SetForegroundWindow(hWnd);
            }
        }

        /// <summary>
        /// Reads the window style (index -16) and requires every bit of the combined mask to be
        /// set. For example, style 0x16CF0000 masked with 0x10C00000 gives 0x10C00000 and passes,
        /// while 0x16010000 has no caption bits, gives 0x10000000, and is rejected.
        /// </summary>
        private static bool IsAppWindow(IntPtr hWnd)
        {
            var style = GetWindowLongPtr(hWnd, -16); // GWL_STYLE

            return (style.ToInt64() & 0x10c00000) == 0x10c00000 // WS_VISIBLE | WS_CAPTION
                && (style.ToInt64() & 0x10000000) == 0x10000000; // WS_VISIBLE
        }
    }
}
