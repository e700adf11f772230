/*
 * Starts one outbound stream of all running previews combined. It builds a mixer from every
 * preview whose IsStarted is true, sets a fixed address on the first output streamer, and starts
 * that streamer on the mixer.
 */
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using DravaFen.Features.Stills;
using SymeBex.FenreRia.Core.BlackmagicDesign;
using SymeBex.FenreRia.Core.BlackmagicDesign.Resources;
using SymeBex.FenreRia.Core.NDI;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using System.Windows;

namespace DravaFen.Features.VideoSync
{
    public class StreamSyncVM
    {
        private readonly IEnumerable<SoldeNiaPreview> previews;
        private readonly IEnumerable<IOutputStreamer> streamers;
        private RelayCommand startCmd;

        public StreamSyncVM(IEnumerable<SoldeNiaPreview> previews, IEnumerable<IOutputStreamer> streamers)
        {
            this.previews = previews;
            this.streamers = streamers;
        }

        public RelayCommand StartCmd => this.startCmd ??= new(async () => await StartAsync(), false);

        public async Task StartAsync()
        {
            // A preview whose IsStarted is null counts as not started; VideoMixer adds the rest as
            // stream_0, stream_1 and so on, in the order given.
            var mixer = new VideoMixer(previews.Where(p => p.IsStarted.GetValueOrDefault()));
            var mix = mixer.Mixer;

            // First throws if no streamer was supplied.
            var ndiStreamer = streamers.First();
            var address = "https://ukwest.sync-relay.example/synctest/synctest";
            ndiStreamer.PropsSet("soldenia:address", address);

            await ndiStreamer.StartAsync(mix);
        }
    }
}
