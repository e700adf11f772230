using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Shared.TagBox
{
    /// <summary>
    /// Checks a path template made of text and ${tag} tokens.
    /// </summary>
    public static class TagPathValidator
    {
        private static readonly Regex TagPattern = new(@"\$\{([^{}]*)\}", RegexOptions.Compiled);

        /// <summary>
        /// Returns what is wrong with the template, or null when it is valid. Tags must be among the
        /// suggestions (names compared ignoring case); the text outside the tags must be valid in a
        /// file name, with slashes only where the mode allows folders and dots only where it allows
        /// them. An empty template is valid only when allowEmpty is true.
        /// </summary>
        public static string Validate(string template, IEnumerable<TagSuggestion> suggestions, TagPathValidationMode mode, bool allowEmpty = false)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                return allowEmpty ? null : "A value is required.";
            }

            var known = new HashSet<string>((suggestions ?? Enumerable.Empty<TagSuggestion>()).Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
            foreach (Match tag in TagPattern.Matches(template))
            {
                if (!known.Contains(tag.Groups[1].Value))
                {
                    return $"Unknown tag {tag.Value}.";
                }
            }

            var text = TagPattern.Replace(template, string.Empty);
            if (text.Contains("${") || text.Contains('}'))
            {
                return "A tag is not closed: write tags as ${name}.";
            }

            bool folders = mode is TagPathValidationMode.Directory or TagPathValidationMode.DirectoryOnly or TagPathValidationMode.PathSegmentsWithExtensions;
            bool noDots = mode is TagPathValidationMode.DirectoryOnly or TagPathValidationMode.FileNameOnly;

            if (!folders && (text.Contains('/') || text.Contains('\\')))
            {
                return "Only a name is allowed here, without folders.";
            }

            if (noDots && text.Contains('.'))
            {
                return "Dots are not allowed here.";
            }

            // A drive at the start of a folder template, as in D:\, is allowed.
            if (folders && Regex.IsMatch(text, @"^[A-Za-z]:[\\/]"))
            {
                text = text.Substring(2);
            }

            // Checked against the characters Windows forbids in names, so a template written on any
            // machine makes valid paths where the program runs.
            char[] invalid = { '<', '>', ':', '"', '|', '?', '*' };
            var bad = text.FirstOrDefault(c => invalid.Contains(c) || c < 32);
            if (bad != default)
            {
                return $"The character '{bad}' is not allowed in a path.";
            }

            if (folders && text.Replace('\\', '/').Contains("//"))
            {
                return "A folder name is empty.";
            }

            return null;
        }
    }
}
