using System.Text.RegularExpressions;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Shared.Paths
{
    /// <summary>
    /// Makes file and folder names from templates for one channel. Tags are written ${name}:
    /// time (case matters, MM is the month and mm the minute): YYYY or yyyy (2024), YY (24), MM (03), DD or dd (07), HH or HOUR (09), mm or MINUTE (05),
    /// ss or SECOND (01), ms or fff (042);
    /// other tags ignore case; channel: channel and channelnumber (the channel number), channelname (the channel's name);
    /// type: the parsing mode (Videos, Clips, Data...);
    /// project: the project detail tags such as ${Client}, when a project is open.
    /// Unknown tags stay as they are.
    /// </summary>
    public class PathParsingService : IPathParsingService
    {
        private static readonly Regex TagPattern = new(@"\$\{([^{}]*)\}", RegexOptions.Compiled);

        private readonly Func<string> channelName;
        private readonly IProjectContext currentProject;
        private readonly int id;
        private readonly string parsingMode;
        private readonly ITimeSourceService timeSource;

        public PathParsingService(int id, Func<string> channelName, ITimeSourceService timeSource, string ParsingMode, DefinedDataRepo DefinedDataRepo, IProjectContext CurrentProject)
        {
            this.id = id;
            this.channelName = channelName;
            this.timeSource = timeSource;
            parsingMode = ParsingMode;
            this.DefinedDataRepo = DefinedDataRepo;
            currentProject = CurrentProject;
        }

        public DefinedDataRepo DefinedDataRepo { get; }

        /// <summary>
        /// Resolves the time tags with the given time; the tags listed in keep, and all others, stay.
        /// </summary>
        public static string Parse(string template, DateTimeOffset time, params string[] keep)
        {
            return Replace(template, (tag, token) => keep.Contains(token, StringComparer.OrdinalIgnoreCase) ? null : TimeTag(tag, time));
        }

        /// <summary>
        /// Resolves the channel tags: channel and channelnumber with the number, channelname with the
        /// name.
        /// </summary>
        public static string ParseChannel(string template, int channelNumber, string channelName)
        {
            return Replace(template, (tag, _) => ChannelTag(tag, channelNumber, channelName));
        }

        public string Parse(string template) => Parse(template, true);

        public string Parse(string template, bool resolveTime) => Parse(template, resolveTime, timeSource.Now());

        public string Parse(string template, bool resolveTime, DateTimeOffset time)
        {
            var details = currentProject?.Project?.ProjectDetails?.LastNotification;
            return Replace(template, (tag, token) =>
                (resolveTime ? TimeTag(tag, time) : null)
                ?? ChannelTag(tag, id, channelName?.Invoke())
                ?? (tag.Equals("type", StringComparison.OrdinalIgnoreCase) ? parsingMode : null)
                ?? ProjectTag(details, token));
        }

        public string ParseTime(string template) => ParseTime(template, timeSource.Now());

        public string ParseTime(string template, DateTimeOffset time) => Replace(template, (tag, _) => TimeTag(tag, time));

        private static string ChannelTag(string tag, int channelNumber, string name)
        {
            switch (tag.ToLowerInvariant())
            {
                case "channel":
                case "channelnumber":
                    return channelNumber.ToString();
                case "channelname":
                    // A name that is itself the tag leaves the tag for a later parser.
                    return string.IsNullOrEmpty(name) ? null : name;
                default:
                    return null;
            }
        }

        private static string ProjectTag(IReadOnlyDictionary<string, string> details, string token)
        {
            if (details is null) return null;
            var match = details.FirstOrDefault(d => string.Equals(d.Key, token, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrEmpty(match.Value) ? null : match.Value;
        }

        /// <summary>
        /// Calls resolve with the name and the whole token of each tag; a null result keeps the token.
        /// </summary>
        private static string Replace(string template, Func<string, string, string> resolve)
        {
            if (string.IsNullOrEmpty(template)) return template;
            return TagPattern.Replace(template, m => resolve(m.Groups[1].Value, m.Value) ?? m.Value);
        }

        private static string TimeTag(string tag, DateTimeOffset time)
        {
            switch (tag)
            {
                case "YYYY":
                case "yyyy":
                    return time.ToString("yyyy");
                case "YY":
                    return time.ToString("yy");
                case "MM":
                    return time.ToString("MM");
                case "DD":
                case "dd":
                    return time.ToString("dd");
                case "HH":
                case "HOUR":
                    return time.ToString("HH");
                case "mm":
                case "MINUTE":
                    return time.ToString("mm");
                case "ss":
                case "SECOND":
                    return time.ToString("ss");
                case "ms":
                case "fff":
                    return time.ToString("fff");
                default:
                    return null;
            }
        }
    }
}
