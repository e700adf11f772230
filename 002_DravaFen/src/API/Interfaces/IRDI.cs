using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// Repeated stills at a set rate (RDI).
    /// </summary>
    public interface IRDI
    {
        Task StartRDI();

        void StopRDI();
    }
}
