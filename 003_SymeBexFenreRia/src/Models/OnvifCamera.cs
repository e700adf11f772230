/*
 * Stores a camera name and IP address passed to the constructor; outside code can only read them.
 */
using SoldeNia.Core.Desktop.Interfaces;

namespace SymeBex.FenreRia.Models;

public class OnvifCamera : IOnvifCamera
{
	public OnvifCamera(string cameraName, string ipAddress)
	{
		CameraName = cameraName;
		IPAddress = ipAddress;
	}

	public string CameraName { get; private set; }

	public string IPAddress { get; private set; }
}
