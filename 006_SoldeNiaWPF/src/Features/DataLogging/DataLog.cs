namespace SoldeNia.WPF.Features.DataLogging
{
    /// <summary>
    /// One data text as received, with the time it came in.
    /// </summary>
    public sealed record DataLog(DateTimeOffset Timestamp, string Data);
}
