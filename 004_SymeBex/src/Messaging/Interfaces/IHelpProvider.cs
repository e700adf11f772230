using SoldeNia.Core.Desktop.EventArgsLibrary;

namespace SymeBex.Messaging.Interfaces
{
    /// <summary>
    /// Supplies a help text, and tells when the help source changes.
    /// </summary>
    public interface IHelpProvider
    {
        event EventHandler<HelpEventArgs> SourceChanged;

        string Help { get; set; }
    }
}
