using System.Reflection;
using SoldeNia.WPF.Infrastructure.Communication;

namespace SymeBex.Helpers
{
    /// <summary>
    /// Tells which deployment stage this build belongs to, from the pre-release label of the entry
    /// assembly's informational version: "2.1.0" is Release, "2.1.0-Beta" is Beta, and a label that
    /// names no known stage is Undetected.
    /// </summary>
    public static class Deploy
    {
        public static DeploymentEnvironments GetDeploymentEnvironment()
        {
            var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return GetDeploymentEnvironment(version);
        }

        private static DeploymentEnvironments GetDeploymentEnvironment(string informationalVersion)
        {
            if (string.IsNullOrWhiteSpace(informationalVersion))
            {
                return DeploymentEnvironments.Undetected;
            }

            // Build metadata after '+' is not part of the stage.
            var version = informationalVersion.Split('+')[0];
            var dash = version.IndexOf('-');
            if (dash < 0)
            {
                return DeploymentEnvironments.Release;
            }

            var label = version.Substring(dash + 1).Split('.')[0];
            return Enum.TryParse(label, true, out DeploymentEnvironments environment)
                ? environment
                : DeploymentEnvironments.Undetected;
        }
    }
}
