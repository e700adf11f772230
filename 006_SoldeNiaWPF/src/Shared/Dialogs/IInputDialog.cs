namespace SoldeNia.WPF.Shared.Dialogs
{
    /// <summary>
    /// The dialog that asks the user to type something in. The program registers it; nothing asks
    /// it anything yet.
    /// </summary>
    public interface IInputDialog
    {
    }
}
