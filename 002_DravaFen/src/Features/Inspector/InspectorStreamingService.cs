/*
 * Hands out SRT addresses for started previews and drives the matching outputs.
 * CreateAddressesAsync runs before streaming. For each started preview it picks a UDP port, stores
 * a caller address on that preview's output, and returns the listener form keyed by the preview's
 * index. StartStreamAsync later takes such an index to start that output and return the channel
 * name at the same position.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using DravaFen.Features.Channels;
using DravaFen.Features.Output;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector;

public class InspectorStreamingService
{
    private readonly ChannelNameVM[] channelNames;
    private readonly (PreviewVM, InspectorSRTOutput)[] previews;

    public InspectorStreamingService((PreviewVM, InspectorSRTOutput)[] previews,  ChannelNameVM[] channelNames)
    {
        this.previews = previews;
        this.channelNames = channelNames;
    }

    public async Task<Dictionary<int, string>> CreateAddressesAsync(string ipAddress)
    {
        Dictionary<int, string> addresses = new();
        foreach (var p in previews.Where(p => p.Item1.IsStarted))
        {
            // A port is searched separately for each started preview, in the range 30000 to 65000.
            var port = await Ethernet.GetOpenUDPPortAsync(30000, 65000);
            string addr = $"srt://{ipAddress}:" + port + "?mode=caller";
            // The key is the position in the full array, not among started previews; if only the
            // second preview is started, its key is 1.
            addresses.Add(Array.IndexOf(previews, p), addr.Replace("caller", "listener"));
            p.Item2.Address = addr;
        }

        return addresses;
    }

    public async Task<string> StartStreamAsync(int index)
    {
        var p = previews[index];
        await p.Item2.StartAsync((p.Item1.Preview.GetSource() as IPreviewInput)!);
        // The index is assumed to line up between previews and channel names.
        return channelNames[index].ChannelName;
    }

    public void StopStream()
    {
        foreach (var output in previews.Select(p => p.Item2).Where(w => w.IsStarted))
        {
            output.StopAsync();
        }
    }
}
