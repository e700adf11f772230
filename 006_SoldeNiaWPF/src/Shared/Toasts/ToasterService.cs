using System.Collections.ObjectModel;
using System.Diagnostics;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using ToastNotifications.Core;

namespace SoldeNia.WPF.Shared.Toasts
{
    /// <summary>
    /// Shows short messages: each one is added, on the UI thread, to Messages (which a view can list)
    /// and written to the event log.
    /// </summary>
    public class ToasterService : IToasterService
    {
        private readonly IUiDispatcher dispatcher;

        public ToasterService(MessageOptions options, IUiDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public ObservableCollection<string> Messages { get; } = new();

        public void ShowError(string message) => Show(message, EventLogEntryType.Error);

        public void ShowWarning(string message) => Show(message, EventLogEntryType.Warning);

        private void Show(string message, EventLogEntryType type)
        {
            EventLogService.WriteEntry(nameof(ToasterService), message, type);
            if (dispatcher is null)
            {
                Messages.Add(message);
                return;
            }

            dispatcher.Invoke(() => Messages.Add(message));
        }
    }
}
