using System.Windows;

namespace SoldeNia.WPF.Shared.Dialogs
{
    /// <summary>
    /// Shows messages to the user. Show does not wait for an answer; ShowDialog waits and returns
    /// the button that was pressed.
    /// </summary>
    public interface IDialogService
    {
        void Show(string message, string caption = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK);

        MessageBoxResult ShowDialog(string message, string caption = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK);

        MessageBoxResult ShowDialog(string message, string caption, SoldeNiaMessageBoxButtons buttons);
    }
}
