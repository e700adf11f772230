/*
 * Detects at construction whether any video controller reported by WMI has a name containing
 * "quadro" in any letter case; the result is fixed for the instance's lifetime.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace DravaFen.Services
{
    public class VideoCardService
    {
        public VideoCardService()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_VideoController"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    // An IndexOf of 0 or more means a match anywhere in the name; a later
                    // controller that does not match never resets the flag.
                    if (mo["Name"].ToString().IndexOf("quadro", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        IsQuadro = true;
                    }
                }
            }
        }

        public bool IsQuadro { get; }
    }
}
