using System;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    /// <summary>
    /// One channel's framegrabber as the inspection API drives it: where stills go, and taking one.
    /// </summary>
    public interface IInspectionFramegrabService
    {
        event EventHandler<string>? FramegrabTaken;

        DirectoryInfo? Directory { get; set; }

        string? DirectoryTemplate { get; set; }

        string? FilenameTemplate { get; set; }

        Task<bool> TakeFramegrabAsync();
    }
}
