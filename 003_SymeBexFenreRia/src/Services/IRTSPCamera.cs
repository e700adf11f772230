/*
 * Supplies an RTSP address asynchronously as a nullable URI.
 */
using System;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Services;

public interface IRTSPCamera
{
    Task<Uri?> GetRTSPAddress();
}
