namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// The RDI framegrabber as the API layer knows it; no caller reaches it through this type yet.
    /// </summary>
    public interface IRDI
    {
    }
}
