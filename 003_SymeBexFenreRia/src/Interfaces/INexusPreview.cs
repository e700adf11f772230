namespace SymeBex.FenreRia.Interfaces
{
    /// <summary>
    /// Marks a channel preview that the Nexus side can be handed.
    /// </summary>
    public interface INexusPreview
    {
    }
}
