namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// Lines of text drawn over the picture, by line number.
    /// </summary>
    public interface IIntegrityElementsOverlayer
    {
        void ClearOverlays();

        void OverlayText(int line, string text);
    }
}
