using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop;
using SymeBex.Overlay;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Matches lines of data by their header or by a regular expression and formats what it
    /// found. With a header, the line's comma-separated fields are the format arguments
    /// ("{2}" is the third field); with an expression, the groups of the match are ("{0}" is
    /// the whole match). An empty format gives the whole line or match. Lines that do not match
    /// give an empty string.
    /// </summary>
    public class Matcher : ObservableObject, IMatcher, ISerialMatcher
    {
        private string expressionToMatch = string.Empty;
        private string format = string.Empty;
        private string headerToMatch = string.Empty;
        private MatchTypes matchType = MatchTypes.HeaderMatch;

        public event EventHandler<string> MatchUpdated;

        public string ExpressionToMatch
        {
            get => expressionToMatch;
            set => Set(ref expressionToMatch, value ?? string.Empty);
        }

        public string Format
        {
            get => format;
            set => Set(ref format, value ?? string.Empty);
        }

        public string HeaderToMatch
        {
            get => headerToMatch;
            set => Set(ref headerToMatch, value ?? string.Empty);
        }

        public MatchTypes MatchType
        {
            get => matchType;
            set => Set(ref matchType, value);
        }

        public string Parse(string input)
        {
            var result = Match(input?.Trim() ?? string.Empty);
            if (!string.IsNullOrEmpty(result))
            {
                MatchUpdated?.Invoke(this, result);
            }

            return result;
        }

        public Task ParseAsync(string input)
        {
            Parse(input);
            return Task.CompletedTask;
        }

        private string Match(string input)
        {
            if (input.Length == 0)
            {
                return string.Empty;
            }

            switch (MatchType)
            {
                case MatchTypes.HeaderMatch:
                    if (!input.StartsWith(HeaderToMatch, StringComparison.Ordinal))
                    {
                        return string.Empty;
                    }

                    return Apply(input, input.Split(',').Cast<object>().ToArray());

                case MatchTypes.RegularExpressionMatch:
                    Match match;
                    try
                    {
                        match = Regex.Match(input, ExpressionToMatch);
                    }
                    catch (ArgumentException)
                    {
                        return string.Empty;
                    }

                    return match.Success ? Apply(match.Value, match.Groups.Cast<Group>().Select(g => (object)g.Value).ToArray()) : string.Empty;

                default:
                    return input;
            }
        }

        private string Apply(string whole, object[] args)
        {
            if (string.IsNullOrEmpty(Format))
            {
                return whole;
            }

            try
            {
                return string.Format(Format, args);
            }
            catch (FormatException)
            {
                // A field the line does not have.
                return string.Empty;
            }
        }
    }
}
