namespace SoldeNia.WPF.Shared.Graphics
{
    /// <summary>
    /// Registered in the container at start so views can ask for it; the program's files call no
    /// member of it.
    /// </summary>
    public class IconProvider
    {
    }
}
