/*
 * Resolves an RTSP URI asynchronously from credentials and an IP address, or returns null.
 */
using System;
using System.Threading.Tasks;
using SymeBex.FenreRia.ViewModels;

namespace SymeBex.FenreRia.Interfaces;

public interface IRTSPGrabber
{
    Task<Uri?> GetRTSPUriAsync(string username, string password, string ipAddress);
}
