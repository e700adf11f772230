/*
 * Reports that the application is never shutting down.
 */
using SoldeNia.WPF.Shared.Dispatch;

namespace DravaFen.Services
{
    public class AppStateService : IAppStateService
    {
        public bool IsShuttingDown()
        {
            return false;
        }
    }
}
