namespace SoldeNia.Standard.SoldeNiaPresenter.Models
{
    /// <summary>
    /// One line of data as it was received, e.g. "$GPGGA,123519,4807.038,N,...".
    /// </summary>
    public class DataEntry
    {
        public DataEntry()
        {
        }

        public DataEntry(string data)
        {
            Data = data;
        }

        public string Data { get; set; }

        public override string ToString() => Data ?? string.Empty;
    }
}
