namespace SoldeNia.Core.Models
{
    /// <summary>
    /// One rented device as the cloud functions list it.
    /// </summary>
    public class RentalAssets
    {
        public string SerialNumber { get; set; }
    }
}
