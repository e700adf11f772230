using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace SymeBex.FenreRia.Controls
{
    /// <summary>
    /// A borderless full-screen window that shows the PreviewSource of its data context (a
    /// PreviewVM) on one screen.
    /// </summary>
    public class OutputWindow : Window
    {
        public OutputWindow()
        {
            WindowStyle = WindowStyle.None;
            Background = Brushes.Black;

            var image = new Image { Stretch = Stretch.Uniform };
            image.SetBinding(Image.SourceProperty, new Binding("PreviewSource"));
            Content = image;

            // Escape closes the window, as the user would with the mouse.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                    Close();
            };
            Closed += (_, _) => UserClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised once the user has closed the window.
        /// </summary>
        public event EventHandler UserClosed;

        /// <summary>
        /// The device name of the screen the window was last moved to, e.g. "\\.\DISPLAY2"; empty
        /// until MoveToScreen finds one.
        /// </summary>
        public string MyScreen { get; private set; } = string.Empty;

        /// <summary>
        /// Covers the screen with the given device name; an unknown name leaves the window where it
        /// is.
        /// </summary>
        public void MoveToScreen(string screenName)
        {
            Screen screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == screenName);
            if (screen == null)
                return;

            MyScreen = screen.DeviceName;

            // A maximized window cannot be moved, so it is restored, placed and maximized again.
            WindowState = WindowState.Normal;
            Left = screen.Bounds.Left;
            Top = screen.Bounds.Top;
            Width = screen.Bounds.Width;
            Height = screen.Bounds.Height;
            WindowState = WindowState.Maximized;
        }
    }
}
