/*
 * Holds the details of one discovered camera, taking serial number and version from its advertised
 * name when the name fits the expected pattern.
 */
using SoldeNia.Core.Desktop.Interfaces;
using System.Text.RegularExpressions;

namespace SymeBex.FenreRia.Models
{
    public class RayfinCamera : IOnvifCamera
    {
        public RayfinCamera(string cameraName, string ipAddress, bool isUpdateAvailable)
        {
            CameraName = cameraName;
            IPAddress = ipAddress;
            IsUpdateAvailable = isUpdateAvailable;
            IsLegacy = false;

            // Runs after the fields are set, so a matching name replaces CameraName with the
            // matched part; a name that does not match leaves CameraName as given and Version and
            // SerialNumber null.
            ParseName(cameraName);
        }

        /// <summary>
        /// Chains to the first constructor, then overrides the IsLegacy value it set to false.
        /// </summary>
        public RayfinCamera(string cameraName, string ipAddress, bool isUpdateAvailable, bool isLegacy) : this(cameraName, ipAddress, isUpdateAvailable)
        {
            IsLegacy = isLegacy;
        }

        public string CameraName { get; private set; }
        public string Version { get; private set; }
        public string SerialNumber { get; private set; } 
        public string IPAddress { get; private set; }
        public bool IsConnectable { get; set; }
        public bool IsRentalAsset { get; set; }
        public bool IsLegacy { get; private set; }
        
        public bool IsUpdateAvailable { get; set; }

        private void ParseName(string name)
        { 
            // For "SoldeNia Rayfin #123 v2.1", group 1 is "SoldeNia Rayfin #123", group 3 the serial
            // "123" and group 4 the version "2.1".
            var match = Regex.Match(name, @"(SoldeNia Rayfin:?\s?(.+)?\s?#(\d+))\sv(.+)");

            // The pattern is not anchored, so text before "SoldeNia Rayfin" is dropped from
            // CameraName, and the version group runs to the end of the name.
            if (match.Success)
            {
                CameraName = match.Groups[1].Value;
                SerialNumber = match.Groups[3].Value;
                Version = match.Groups[4].Value;
            }
        }
    }
}
