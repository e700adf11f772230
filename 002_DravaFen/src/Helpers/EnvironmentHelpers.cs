/*
 * Maps a deployment environment to three strings: a name suffix, a container suffix and a
 * functions auth code. Each is a switch expression. Values that are not listed fall to the
 * development-style default, except for the auth code, whose default is empty.
 */
using SoldeNia.WPF.Infrastructure.Communication;

namespace DravaFen.Helpers;

public static class EnvironmentHelpers
{   
    public static string EnvironmentToString(DeploymentEnvironments env) => env switch
    {
        DeploymentEnvironments.Production => string.Empty,
        DeploymentEnvironments.Beta => string.Empty,
        DeploymentEnvironments.Staging => "-staging",
        _ => "-development"
    };

    /// <summary>
    /// Unlike EnvironmentToString, Beta gets its own suffix here, and Staging maps to "-release"
    /// instead of "-staging".
    /// </summary>
    public static string ContainerSuffix(DeploymentEnvironments env) => env switch
    {
        DeploymentEnvironments.Production => string.Empty,
        DeploymentEnvironments.Beta => "-beta",
        DeploymentEnvironments.Staging => "-release",
        _ => "-develop"
    };

    /// <summary>
    /// Beta returns the same value as Production.
    /// </summary>
    public static string GetFunctionsAuthCode(DeploymentEnvironments env) => env switch
    {
        DeploymentEnvironments.Production    => "<FUNCTIONS_AUTH_CODE_PRODUCTION>",
        DeploymentEnvironments.Beta => "<FUNCTIONS_AUTH_CODE_PRODUCTION>",
        DeploymentEnvironments.Staging => "<FUNCTIONS_AUTH_CODE_STAGING>",
        DeploymentEnvironments.Development => "<FUNCTIONS_AUTH_CODE_DEVELOPMENT>",
        _ => string.Empty
    };
}
