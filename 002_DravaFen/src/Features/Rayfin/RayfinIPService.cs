/*
 * Holds a settable IP address string; nothing else is done with it here.
 */
namespace DravaFen.Features.Rayfin
{
  public class RayfinIPService
  {
    public string IPAddress { get; set; }
  }
}
