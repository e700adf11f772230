// Stand-in for MaterialDesignThemes.Wpf.DialogHost (MaterialDesignThemes package): a plain ContentControl
// that shows a dialog's content in place of its own while open. Show(content, identifier) opens a dialog;
// the dialog's own buttons close it through CloseDialogCommand.
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        /// <summary>Closes the dialog that the command is raised in, with the command's parameter as the result.</summary>
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand(nameof(CloseDialogCommand), typeof(DialogHost));

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private object hostContent;
        private TaskCompletionSource<object> closed;

        static DialogHost()
        {
            CommandManager.RegisterClassCommandBinding(typeof(DialogHost), new CommandBinding(CloseDialogCommand,
                (s, e) => ((DialogHost)s).Close(e.Parameter)));
        }

        public DialogHost()
        {
            Loaded += (_, _) => LoadedHosts.Add(this);
            Unloaded += (_, _) => LoadedHosts.Remove(this);
        }

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        /// <summary>Shows the content in the loaded host whose Identifier equals the given one; the task ends when Close is called.</summary>
        public static Task<object> Show(object content, object dialogIdentifier)
        {
            var host = LoadedHosts.Find(h => Equals(h.Identifier, dialogIdentifier))
                       ?? throw new System.InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
            if (host.closed != null)
                throw new System.InvalidOperationException("DialogHost is already open.");
            host.hostContent = host.Content;
            host.closed = new TaskCompletionSource<object>();
            host.Content = content;
            return host.closed.Task;
        }

        /// <summary>Puts the host's own content back and ends the task of Show with the given result.</summary>
        public void Close(object result)
        {
            if (closed == null)
                return;
            var done = closed;
            closed = null;
            Content = hostContent;
            done.SetResult(result);
        }
    }
}
