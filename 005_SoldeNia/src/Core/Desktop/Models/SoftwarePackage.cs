/*
 * Tracks the installed and the available version of a named package, both pulled out of free text
 * with a regular expression given at construction, and derives an Obsolete flag by comparing them.
 * UpdateVersion should run before UpdateLatestVersion, since only the latter sets Obsolete and
 * HasStatus. Failed, Updated, Updating and UpdateMessage are plain bindable flags set from
 * outside.
 */
using System;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace SoldeNia.Core.Desktop.Models
{
    public class SoftwarePackage : ObservableObject
    {
        private readonly string pattern;
        /// <summary>
        /// Returned for empty, unmatched or unparsable text, so a version set through GetVersion is
        /// never null.
        /// </summary>
        private readonly Version defaultVersion = new("0.0");
        private bool failed;
        private bool hasStatus;
        private Version latestVersion;
        private bool obsolete;
        private bool updated;
        private bool updating;
        private string updateMessage = string.Empty;
        private Version version;

        public SoftwarePackage(string name, string pattern, string ftp)
        {
            // All three arguments are required; any null or empty value throws ArgumentException.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(ftp))
            {
                throw new ArgumentException(
                    "\"Name\", \"Pattern\" and \"FTP Location\" must not be null or empty in constructor!");
            }

            this.pattern = pattern;
            Name = name;
            FTPLocation = ftp;
        }

        public bool Failed
        {
            get { return failed; }
            set { Set(ref failed, value); }
        }

        public string FTPLocation { get; }

        public bool HasStatus
        {
            get { return hasStatus; }
            private set { Set(ref hasStatus, value); }
        }

        public Version LatestVersion
        {
            get { return latestVersion; }
            private set { Set(ref latestVersion, value); }
        }

        public string Name { get; }

        public bool Obsolete
        {
            get { return obsolete; }
            private set { Set(ref obsolete, value); }
        }

        public bool Updated
        {
            get { return updated; }
            set { Set(ref updated, value); }
        }

        public string UpdateMessage
        {
            get { return updateMessage; }
            set { Set(ref updateMessage, value); }
        }

        public bool Updating
        {
            get { return updating; }
            set { Set(ref updating, value); }
        }

        public Version Version
        {
            get { return version; }
            private set { Set(ref version, value); }
        }

        public void UpdateLatestVersion(string availableVersion)
        {
            LatestVersion = GetVersion(availableVersion);
           
            // Version compares each component numerically, so 1.2 against 1.10 gives Obsolete
            // true. If UpdateVersion was never called, Version is null and Obsolete also becomes
            // true.
            if ( Version >= LatestVersion )
                Obsolete = false;
            else
                Obsolete = true;
            // Set after the first comparison, marking that Obsolete now holds a result.
            HasStatus = true;
        }

        public void UpdateVersion(string versionString)
        {
            Version = GetVersion(versionString);
        }

        private Version GetVersion(string versionString)
        {
            if (string.IsNullOrEmpty(versionString))
            {
                return defaultVersion;
            }

            // The last group of the match is taken as the version, and with no groups it is the
            // whole match. For the pattern v(\d+\.\d+) and the text "tool v2.5", the last group is
            // "2.5", which gives Version 2.5.
            Match match = Regex.Match(versionString, pattern);
            if (match.Success)
            {
                Version newVersion;
                // Version.TryParse needs at least major.minor, so a bare number such as "7" falls
                // back to 0.0.
                return Version.TryParse(match.Groups[match.Groups.Count - 1].Value, out newVersion)
                    ? newVersion
                    : defaultVersion;
            }

            return defaultVersion;
        }
    }
}
