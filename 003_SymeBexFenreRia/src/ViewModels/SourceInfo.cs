/*
 * Plain data holder that pairs an integer id with a MAC address string.
 */
namespace SymeBex.FenreRia.ViewModels
{
    public class SourceInfo
    {
        public int Id { get; set; }
        public string MACAddress { get; set; }
    }
}
