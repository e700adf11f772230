namespace SoldeNia.WPF.Shared.Dialogs
{
    /// <summary>
    /// The program's <see cref="IInputDialog"/>.
    /// </summary>
    public class InputDialogService : IInputDialog
    {
    }
}
