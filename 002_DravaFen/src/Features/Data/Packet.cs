namespace DravaFen.Features.Data
{
    /// <summary>
    /// Data from the hub: the name of its sender and the data text.
    /// </summary>
    public record Packet(string Item1, string Item2);
}
