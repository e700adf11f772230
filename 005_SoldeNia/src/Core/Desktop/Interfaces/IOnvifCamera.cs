/*
 * A camera exposing a read-only name and IP address string.
 */
namespace SoldeNia.Core.Desktop.Interfaces;

public interface IOnvifCamera
{
    string CameraName { get; }
    string IPAddress { get; }
}
