/*
 * Turns a stored path template into a concrete file path through an IPathParsingService and checks
 * whether a path can be written to. PicturePathVM and RecordingDirectorySyncService set
 * PathTemplate. Callers get parsed paths through GetParsedPath and validate them with IsPathValid.
 */
using System;
using System.IO;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Unsorted;

namespace DravaFen.Features.Stills
{
    public class PathService
    {
        private readonly IPathParsingService pathParsingService;

        public PathService(int id, IPathParsingService pathParsingService)
        {
            Id = id;
            this.pathParsingService = pathParsingService;
        }

        public int Id { get; }

        public IPathParsingService PathParsingService => pathParsingService;
        /// <summary>
        /// Write-only from outside; only GetParsedPath reads it. When it is null, only the
        /// extension is parsed.
        /// </summary>
        public string? PathTemplate { private get; set; }

        public static bool IsPathValid(string path, out string errorMessage)
        {
            errorMessage = string.Empty;
            // A valid UNC path is accepted right away, without a drive or free-space check.
            if (Paths.IsValidUNCPath(path, out _))
            {
                return true;
            }
            else if (path.StartsWith(@"\\"))
            {
                errorMessage = "Invalid UNC path: " + path + "\nPlease check the path and try again.";
                return false;
            }

            string drive = Path.GetPathRoot(path);
            // A relative path gives an empty root. A root of only slashes, such as "\" for
            // "\folder\x.jpg", trims to empty; both count as no drive.
            if (string.IsNullOrEmpty(drive) || string.IsNullOrEmpty(drive.Trim('/', '\\')))
            {
                errorMessage = $"The drive {drive} is not valid. Please check the path and try again.";
                return false;
            }
            else if (!Directory.Exists(drive))
            {
                errorMessage = $"The drive {drive} is not valid. Please check the path and try again.";
                return false;
            }
            else if (Paths.IsValidUNCPath(drive, out _))
            {
                return true;
            }
            else
            {
                DriveInfo info = new DriveInfo(drive);

                // The limit is 300,000,000 bytes, checked against the space available to the
                // current user.
                if (info.AvailableFreeSpace < 300000000) // 300 MB
                {
                    errorMessage = $"There is less than 300MB of space on the drive {drive}. Please free up space to continue.";
                    return false;
                }
            }
            return true;
        }

        public string GetParsedPath(string fileExtension)
        {
            // Adds the dot if missing, so "jpg" and ".jpg" both become ".jpg" before being
            // appended to the template.
            if (!fileExtension.StartsWith("."))
            {
                fileExtension = "." + fileExtension;
            }
            return pathParsingService.Parse(PathTemplate + fileExtension);
        }

        public bool IsPathValid(out string errorMessage)
        {
            // Validation always parses the template with a .jpg extension, whatever format is
            // actually saved.
            return IsPathValid(GetParsedPath(".jpg"), out errorMessage);
        }
    }
}
