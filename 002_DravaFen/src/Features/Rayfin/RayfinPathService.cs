using System;
using System.IO;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Communication;

namespace DravaFen.Features.Rayfin
{
  public class RayfinPathService
  {
    private readonly RayfinFileService rayfinfile;

    public RayfinPathService(RayfinFileService rayfinfile)
    {
      this.rayfinfile = rayfinfile;
    }

    /// <summary>
    /// A bad Recording or Still path gives false and a message; other paths and unknown operations
    /// give true.
    /// </summary>
    public bool IsPathValid(string operation, out string errorMessage)
    {
      errorMessage = string.Empty;

      rayfinfile.LoadSettings();

      string path = string.Empty;

      try
      {
        if (operation == "Recording")
        {
          // Built with a forward slash, so a backslash UNC directory still starts with "\\".
          path = $"{rayfinfile.RecordingDirectory}/{rayfinfile.RecordingFilename}";
        }
        else if (operation == "Still")
        {
          path = $"{rayfinfile.StillDirectory}/{rayfinfile.StillFilename}";
        }
      }
      catch (Exception ex)
      {
        // The error message is kept, but the checks below still decide the result.
        errorMessage = $"File path from the Rayfin is invalid: {ex.ToString()}";
      }

      // A valid UNC path is accepted
      if (Paths.IsValidUNCPath(path, out _))
      {
        return true;
      }

      // If it starts with '\\', we need to ensure it's a valid UNC path
      if (path.StartsWith("\\\\"))
      {
        errorMessage = "Invalid UNC path: " + path + "\nPlease check the path and try again.";
        return false;
      }

      // If we pass all validation checks, the path is valid
      return true;
    }
  }
}
