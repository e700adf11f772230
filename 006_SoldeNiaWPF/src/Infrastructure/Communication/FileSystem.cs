namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Whose naming rules a file or folder name is checked against.
    /// </summary>
    public enum FileSystem
    {
        Windows,
        UNIX,
    }
}
