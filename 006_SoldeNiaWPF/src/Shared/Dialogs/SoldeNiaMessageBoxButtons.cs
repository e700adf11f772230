namespace SoldeNia.WPF.Shared.Dialogs
{
    /// <summary>
    /// The buttons of a SoldeNia message box, one for each of the WPF MessageBoxButton values.
    /// </summary>
    public enum SoldeNiaMessageBoxButtons
    {
        OK,
        OKCancel,
        YesNoCancel,
        YesNo,
    }
}
