namespace SoldeNia.WPF.Shared.Toasts
{
    /// <summary>
    /// Short messages shown to the user.
    /// </summary>
    public interface IToasterService
    {
        void ShowError(string message);

        void ShowWarning(string message);
    }
}
