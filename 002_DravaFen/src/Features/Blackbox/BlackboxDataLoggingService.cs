/*
 * Logs every message from the notifier to a CSV file that sits next to the blackbox recording, but
 * only while the blackbox is running. Each line is a timestamp, a comma and the raw message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.Notifications;
using SoldeNia.WPF.Shared.TimeSource;
using System.IO;
using SymeBex.DVR.ViewModels;

namespace DravaFen.Features.Blackbox
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class BlackboxDataLoggingService : ObservableObject
    {
        private readonly BlackboxService blackboxService;
        private readonly ILogger logger;
        private readonly ITimeSourceService timeSourceService;

        [PreferredConstructor]
        public BlackboxDataLoggingService(BlackboxService blackboxService, INotifier dataRelayService, ILogger logger, ITimeSourceService timeSourceService)
        {
            // Subscribed in the constructor, so logging follows every notification for this
            // object's lifetime.
            dataRelayService.Notify += ReceiveNotification;
            

            this.blackboxService = blackboxService;
            this.logger = logger;
            this.timeSourceService = timeSourceService;
        }

        private void ReceiveNotification(object? sender, NotifyEventArgs e)
        {
            if (!blackboxService.IsStarted)
                return;

            // Uses the recording's name with a .csv extension, so "run.mp4" logs to "run.csv". The
            // log task is not awaited, and the handler returns before the write.
            var datafile = Path.ChangeExtension(blackboxService.Path.FullName, ".csv");
            logger.LogAsync(
                $"{timeSourceService.Now():yyyy-MM-dd HHmmss.fff},{e.Message}",
                new FileInfo(datafile)
                );            
        }
    }
}
