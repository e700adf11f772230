/*
 * Groups several framegrab services, each paired with a preview, so they can be configured and
 * triggered together. The constructor forwards each service's FramegrabTaken event through this
 * class's own event, keeping the original sender. A capture runs only on services whose preview is
 * started.
 */
using GalaSoft.MvvmLight.CommandWpf;
using DravaFen.API.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector;

public class MultiFramegrabService
{
    private readonly IEnumerable<(IInspectionFramegrabService, PreviewVM)> framegrabServices;
    private RelayCommand takeFramegrabCmd;

    public MultiFramegrabService(IEnumerable<(IInspectionFramegrabService, PreviewVM)> framegrabServices)
    {
        this.framegrabServices = framegrabServices;

        foreach (var f in framegrabServices)
        {
            f.Item1.FramegrabTaken += (s, e) => FramegrabTaken?.Invoke(s, e);
        }
    }

    public event EventHandler<string> FramegrabTaken;

    public RelayCommand TakeFrameGrabCmd
    {
        // The command is built on first use and then reused. Its action starts the capture without
        // awaiting it, so the bool result is not seen by the caller.
        get => takeFramegrabCmd ??= new(() => TakeFramegrabAsync());
    }

    public void SetDirectory(string directory)
    {
        // Normalises the ending to a single forward slash; for example "C:\grabs\" becomes
        // "C:\grabs/".
        directory = directory.TrimEnd('/').TrimEnd('\\') + "/";

        foreach (var f in framegrabServices)
        {
            f.Item1.Directory = new(directory);
        }
    }

    public void SetPathTemplate(Dictionary<string, string> pathTemplate)
    {
        foreach (var f in framegrabServices)
        {
            f.Item1.DirectoryTemplate = string.Empty;
            // The dictionary must contain FilenameTemplate or the indexer throws. The directory
            // template is cleared for every service.
            f.Item1.FilenameTemplate = pathTemplate["FilenameTemplate"];
        }
    }

    public async Task<bool> TakeFramegrabAsync()
    {
        var result = false;
        foreach (var f in framegrabServices.Where(f => f.Item2.IsStarted))
        {
            // Services run one at a time. The result is true if any of them reports success, and
            // false when none succeeds or none is started.
            if (await f.Item1.TakeFramegrabAsync().ConfigureAwait(false))
            {
                result = true;
            }
        }

        return result;
    }
}
