/*
 * Immutable record of an installer file, holding its name, version, download URL and deployment
 * environment, all fixed at construction.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using System;

namespace SoldeNia.Core.Desktop.Models
{
    public class WebInstaller
    {
        public WebInstaller(string fileName, Version fileVersion, string url, DeploymentEnvironments env)
        {
            FileName = fileName;
            FileVersion = fileVersion;
            Url = url;
            Environment = env;
        }

        public string FileName { get; }
        public Version FileVersion { get; }
        public string Url { get; }
        public DeploymentEnvironments Environment { get; }
    }
}
