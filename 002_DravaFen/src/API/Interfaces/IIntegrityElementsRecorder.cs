namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// A recorder whose files carry the integrity elements; no caller reaches it through this type yet.
    /// </summary>
    public interface IIntegrityElementsRecorder
    {
    }
}
