namespace DravaFen.Features.Grid
{
    /// <summary>
    /// Tells whether grid mode is on, so grid-wide actions are skipped outside it.
    /// </summary>
    public interface IGridModeTracker
    {
        bool IsActive { get; }
    }
}
