namespace SoldeNia.WPF.Shared.Abstractions
{
    /// <summary>
    /// How the video tiles of a stage are arranged: an even grid, or the first video large on
    /// the left with the others beside it.
    /// </summary>
    public enum LayoutModes
    {
        Default,
        PriorityLeft,
    }
}
