/*
 * Builds the multi-streaming view model for one slot index: it creates a WebRTC sender and an SRT
 * streamer, registers the streamer list and then the view model in the container keyed by the
 * index, and returns the view model.
 */
using System.Diagnostics;
using System.IO;
using MPLATFORMLib;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Services;
using DravaFen.ViewModels;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;

namespace DravaFen.Factories
{
    public static class CloudStreamingFactory
    {
        public static SoldeNiaMultiStreamingVM CreateMultiStreamingVM(SimpleIoc ioc, int index, IEnumerable<IPreviewInput> inputs, bool webRtcOnly = false)
        {
            var sw2 = Stopwatch.StartNew();
            var srt = ioc.CreateInstance<SRTStreamer>(0);

            var mWebRTC_PluginClass = ioc.CreateInstance<MWebRTC_PluginClass>();
            mWebRTC_PluginClass.PropsSet("mode", "sender");
            var webRtc = ioc.CreateInstance<SoldeNiaWebRTCOutput>(mWebRTC_PluginClass);

            // With webRtcOnly the SRT streamer is still created but left out of the list.
            IOutputStreamer[] streamers = webRtcOnly ? [webRtc] : [webRtc, srt];

            ioc.Register<IEnumerable<IOutputStreamer>>(() => streamers, index.ToString());

            var multiVM = ioc.CreateInstance<SoldeNiaMultiStreamingVM>(index.ToString(), inputs, index, new FileLoggingService(new FileInfo("./log/SoldeNiaMultiStreamingVM.log"), autoStart: true));
            // Registered after creation, so later lookups under this index key return this same
            // instance.
            ioc.Register(() => multiVM, index.ToString());
            return multiVM;
        }
    }
}
