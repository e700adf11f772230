// Stand-in for ToastNotifications.Core.MessageOptions (ToastNotifications package): the options of a toast
// message; only FontSize is set by the callers.
namespace ToastNotifications.Core
{
    public class MessageOptions
    {
        public double FontSize { get; set; }
    }
}
