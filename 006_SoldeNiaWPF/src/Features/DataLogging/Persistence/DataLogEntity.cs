namespace SoldeNia.WPF.Features.DataLogging.Persistence
{
    /// <summary>
    /// Stored form of a data log; the time is kept in UTC.
    /// </summary>
    public sealed class DataLogEntity
    {
        public string Data { get; set; } = string.Empty;

        public long Id { get; set; }

        public DateTime TimestampUtc { get; set; }
    }
}
