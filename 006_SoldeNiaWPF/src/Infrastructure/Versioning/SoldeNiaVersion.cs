using System;
using System.Text.RegularExpressions;
using SoldeNia.WPF.Infrastructure.Communication;

namespace SoldeNia.WPF.Infrastructure.Versioning
{
    /// <summary>
    /// A version of the program or of a camera ROM: Major.Minor.Revision.Build and the deployment
    /// stage it was built for, written "7.15.0.1234" for a release and "7.15.0.1234-Beta"
    /// otherwise. Versions compare by their numbers only; the stage does not count.
    /// </summary>
    public class SoldeNiaVersion : IComparable<SoldeNiaVersion>
    {
        private static readonly Regex Pattern = new(@"(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:[\s-]([A-Za-z][A-Za-z_]*))?");

        public SoldeNiaVersion() : this(0, 0, 0, 0, DeploymentEnvironments.Undetected)
        {
        }

        public SoldeNiaVersion(int major, int minor, int revision, DeploymentEnvironments environment)
            : this(major, minor, revision, 0, environment)
        {
        }

        public SoldeNiaVersion(int major, int minor, int revision, DeploymentEnvironments environment, int build)
            : this(major, minor, revision, build, environment)
        {
        }

        public SoldeNiaVersion(int major, int minor, int revision, int build, DeploymentEnvironments environment)
        {
            Major = major;
            Minor = minor;
            Revision = revision;
            Build = build;
            Environment = environment;
        }

        public int Major { get; }

        public int Minor { get; }

        public int Revision { get; }

        public int Build { get; }

        public DeploymentEnvironments Environment { get; }

        /// <summary>
        /// Reads the first version in the text ("v7.15.0.1234-Beta", "DravaFen 7.15.0", a file
        /// name...). Missing parts are 0. No stage label means Release; a label that names no
        /// known stage means Undetected. Gives null and false when the text holds no version.
        /// </summary>
        public static bool TryParse(string text, out SoldeNiaVersion version)
        {
            version = null;
            var match = Pattern.Match(text ?? string.Empty);
            if (!match.Success)
            {
                return false;
            }

            int Part(int group) => match.Groups[group].Success && int.TryParse(match.Groups[group].Value, out var value) ? value : 0;

            var environment = DeploymentEnvironments.Release;
            if (match.Groups[5].Success && !Enum.TryParse(match.Groups[5].Value, true, out environment))
            {
                environment = DeploymentEnvironments.Undetected;
            }

            version = new SoldeNiaVersion(Part(1), Part(2), Part(3), Part(4), environment);
            return true;
        }

        /// <summary>
        /// Any version is greater than null.
        /// </summary>
        public int CompareTo(SoldeNiaVersion other)
        {
            if (other is null)
            {
                return 1;
            }

            var result = Major.CompareTo(other.Major);
            if (result == 0)
            {
                result = Minor.CompareTo(other.Minor);
            }

            if (result == 0)
            {
                result = Revision.CompareTo(other.Revision);
            }

            return result == 0 ? Build.CompareTo(other.Build) : result;
        }

        public override bool Equals(object obj) => obj is SoldeNiaVersion other && CompareTo(other) == 0;

        public override int GetHashCode() => HashCode.Combine(Major, Minor, Revision, Build);

        public override string ToString() =>
            $"{Major}.{Minor}.{Revision}.{Build}" + (Environment == DeploymentEnvironments.Release ? string.Empty : "-" + Environment);

        public static bool operator ==(SoldeNiaVersion left, SoldeNiaVersion right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(SoldeNiaVersion left, SoldeNiaVersion right) => !(left == right);

        public static bool operator <(SoldeNiaVersion left, SoldeNiaVersion right) => Compare(left, right) < 0;

        public static bool operator >(SoldeNiaVersion left, SoldeNiaVersion right) => Compare(left, right) > 0;

        public static bool operator <=(SoldeNiaVersion left, SoldeNiaVersion right) => Compare(left, right) <= 0;

        public static bool operator >=(SoldeNiaVersion left, SoldeNiaVersion right) => Compare(left, right) >= 0;

        private static int Compare(SoldeNiaVersion left, SoldeNiaVersion right) =>
            left is null ? (right is null ? 0 : -1) : left.CompareTo(right);
    }
}
