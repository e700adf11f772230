/*
 * Reads the deployment environment once at construction and exposes it for display, as an empty
 * string when it is Undetected and as the enum name otherwise.
 */
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Communication;
using SymeBex.Helpers;

namespace DravaFen.Services
{
    public class EnvironmentService : ObservableObject
    {
        private DeploymentEnvironments deploymentEnvironments;

        public EnvironmentService()
        {
            // The setter is private, so this value stays fixed after construction.
            DeploymentEnvironment = Deploy.GetDeploymentEnvironment();
        }

        public DeploymentEnvironments DeploymentEnvironment
        {
            get => deploymentEnvironments;
            private set => Set(ref deploymentEnvironments, value);
        }

        public string DisplayEnvironment
        {
            get => DeploymentEnvironment != DeploymentEnvironments.Undetected 
                        ? DeploymentEnvironment.ToString() 
                        : string.Empty;
        }
    }
}
