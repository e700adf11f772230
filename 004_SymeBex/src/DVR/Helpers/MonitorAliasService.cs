/*
 * Declares a service whose constructor takes an ICRUD argument and keeps nothing from it.
 */
using SoldeNia.WPF.Infrastructure.Settings;

namespace SymeBex.DVR.Helpers
{
    public class MonitorAliasService
    {

        public MonitorAliasService(ICRUD aliasRepo)
        {
        }
    }
}
