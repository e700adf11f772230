using System.Windows.Input;

namespace SymeBex.DVROverlay.Views
{
    public partial class Output
    {
        /// <summary>
        /// Scrolls the ScrollViewer by the wheel movement itself, so the wheel works even when a
        /// child control would take it.
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
