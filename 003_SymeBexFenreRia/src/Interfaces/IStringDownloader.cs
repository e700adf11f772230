/*
 * Downloads a URI's content synchronously and returns it as a string.
 */
using System;

namespace SymeBex.FenreRia.Interfaces;

public interface IStringDownloader
{
    string DownloadString(Uri address);
}
