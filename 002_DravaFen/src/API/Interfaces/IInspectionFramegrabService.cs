/*
 * Still capture whose Task result says whether the framegrab was saved, with settable target
 * directory, name templates and a taken event.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    public interface IInspectionFramegrabService
    {
        event EventHandler<string>? FramegrabTaken;

        DirectoryInfo? Directory { get; set; }

        string? DirectoryTemplate { get; set; }

        string? FilenameTemplate { get; set; }

        Task<bool> TakeFramegrabAsync();
    }
}
