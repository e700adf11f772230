// Stand-in for MaterialDesignThemes.Wpf.Transitions.Transitioner (MaterialDesignThemes package): a plain
// Selector whose MoveFirstCommand and MoveLastCommand select its first or last item. No transition animation.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf.Transitions
{
    /// <summary>
    /// Both class command bindings set SelectedIndex directly and leave the selection unchanged
    /// while Items is empty.
    /// </summary>
    public class Transitioner : Selector
    {
        public static readonly RoutedCommand MoveFirstCommand = new RoutedCommand(nameof(MoveFirstCommand), typeof(Transitioner));
        public static readonly RoutedCommand MoveLastCommand = new RoutedCommand(nameof(MoveLastCommand), typeof(Transitioner));

        static Transitioner()
        {
            CommandManager.RegisterClassCommandBinding(typeof(Transitioner), new CommandBinding(MoveFirstCommand,
                (s, e) => { var t = (Transitioner)s; if (t.Items.Count > 0) t.SelectedIndex = 0; }));
            CommandManager.RegisterClassCommandBinding(typeof(Transitioner), new CommandBinding(MoveLastCommand,
                (s, e) => { var t = (Transitioner)s; if (t.Items.Count > 0) t.SelectedIndex = t.Items.Count - 1; }));
        }
    }
}
