using MPLATFORMLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ILogger = SoldeNia.WPF.Infrastructure.Logging.ILogger;
using Timer = System.Timers.Timer;

namespace SymeBex.FenreRia.Models
{
    public partial class SoldeNiaWebRTCOutput
    {
        /// <summary>
        /// Follows the plugin's events, and after a disconnect retries the login every 3 seconds
        /// until a "logged_in" event stops the timer. The encoder starts as the first listed one.
        /// </summary>
        public SoldeNiaWebRTCOutput(MWebRTC_PluginClass webRtc, ILogger logger)
        {
            this.webRtc = webRtc ?? throw new ArgumentNullException(nameof(webRtc));
            this.logger = logger;
            properties = new Dictionary<string, string>();
            encoder = Encoders.First();

            reconnectionTimer = new Timer(TimeSpan.FromSeconds(3).TotalMilliseconds);
            reconnectionTimer.Elapsed += ReconnectionTimer_Elapsed;
            webRtc.OnEvent += WebRtc_OnEventSafe;
        }
    }
}
