namespace DravaFen.Features.Edge
{
    /// <summary>
    /// An edge peer as the hub lists it; equal identities compare equal, so a saved source is
    /// matched again after a refresh.
    /// </summary>
    public record EdgeIdentity(string ConnectionId, string ComputerName);
}
