using System;

namespace SoldeNia.Core.Desktop.EventArgsLibrary
{
    /// <summary>
    /// Carries one help entry: its title, its text and its keyboard shortcut.
    /// </summary>
    public class HelpEventArgs : EventArgs
    {
        public HelpEventArgs(string title, string info, string shortcut)
        {
            Title = title;
            Info = info;
            Shortcut = shortcut;
        }

        public string Info { get; }

        public string Shortcut { get; }

        public string Title { get; }

        public override string ToString() => string.IsNullOrEmpty(Shortcut) ? $"{Title}: {Info}" : $"{Title} ({Shortcut}): {Info}";
    }
}
