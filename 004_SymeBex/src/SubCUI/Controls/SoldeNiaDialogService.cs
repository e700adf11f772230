/*
 * Both methods run the message box on the application's dispatcher. When no WPF Application
 * exists, Show shows nothing and ShowDialog returns None.
 */
using System.Windows;
using SoldeNia.WPF.Shared.Dialogs;

namespace SymeBex.SubCUI.Controls
{
    /// <summary>
    /// Shows messages as message boxes on the UI thread: Show does not wait for the user, ShowDialog
    /// waits and gives back the button pressed.
    /// </summary>
    public class SoldeNiaDialogService : IDialogService
    {
        public void Show(string message, string caption = "SoldeNia", MessageBoxButton button = MessageBoxButton.OK)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            // BeginInvoke only queues the box, so the caller continues at once and the result is
            // discarded.
            dispatcher.BeginInvoke(new Action(() => MessageBox.Show(message, caption, button)));
        }

        public MessageBoxResult ShowDialog(string message, string caption = "SoldeNia", MessageBoxButton button = MessageBoxButton.OK)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return MessageBoxResult.None;
            }

            // On the UI thread the box is shown directly. Other threads block in Invoke until the
            // user answers.
            return dispatcher.CheckAccess()
                ? MessageBox.Show(message, caption, button)
                : dispatcher.Invoke(() => MessageBox.Show(message, caption, button));
        }

        /// <summary>
        /// The conversion goes by enum member name, so a value with no MessageBoxButton member of
        /// the same name makes Enum.Parse throw.
        /// </summary>
        public MessageBoxResult ShowDialog(string message, string caption, SoldeNiaMessageBoxButtons buttons)
            => ShowDialog(message, caption, Enum.Parse<MessageBoxButton>(buttons.ToString()));
    }
}
