namespace SymeBex.Overlay.ViewModels.Overlays
{
    /// <summary>
    /// A text overlay whose text may hold project tags that OverlayNotificationService fills in.
    /// </summary>
    public interface IProjectTagOverlay
    {
        string ID { get; }

        string TextOverlay { get; }
    }
}
