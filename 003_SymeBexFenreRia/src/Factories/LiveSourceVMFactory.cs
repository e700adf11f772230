using MPLATFORMLib;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.AudioInput;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.ViewModels;
using System.Globalization;

namespace SymeBex.FenreRia.Factories
{
    /// <summary>
    /// Builds a channel's capture-card and screen-capture inputs, each on its own live source, and
    /// registers the source in the container under the channel key: the capture card as the
    /// channel's ILiveSource and as the IMPlugins "{id}l", the screen capture under "{id}c".
    /// </summary>
    public static class LiveSourceVMFactory
    {
        public static LiveSourceVM Create(int id, ISimpleIoc ioc)
        {
            string key = id.ToString(CultureInfo.InvariantCulture);
            var source = new FenreRiaSource();

            ioc.Register<ILiveSource>(() => source, key);
            ioc.Register<IMPlugins>(() => source, key + "l");

            return new LiveSourceVM(id, source, ioc.GetInstance<IDispatcher>(), ioc.GetInstance<IReadOnlyAudioInputState>());
        }

        public static CaptureSourceVM CreateCaptureSourceVM(int id, ISimpleIoc ioc)
        {
            string key = id.ToString(CultureInfo.InvariantCulture) + "c";
            var source = new FenreRiaSource();

            ioc.Register<ILiveSource>(() => source, key);
            ioc.Register<IMPlugins>(() => source, key);

            return new CaptureSourceVM(id, source, ioc.GetInstance<IDispatcher>(), ioc.GetInstance<IWindowGrabber>(),
                ioc.GetInstance<ILogger>(), ioc.GetInstance<IReadOnlyAudioInputState>());
        }
    }
}
