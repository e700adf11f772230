namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// Numbered text lines drawn over the framegrab channel's video.
    /// </summary>
    public interface IIntegrityElementsOverlayer
    {
        void OverlayText(int line, string text);

        void ClearOverlays();
    }
}
