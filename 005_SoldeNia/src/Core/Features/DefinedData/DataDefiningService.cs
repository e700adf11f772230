using System.Text.RegularExpressions;
using SoldeNia.WPF.Features.DataDefinition;

namespace SoldeNia.Core.Features.DefinedData
{
    /// <summary>
    /// Turns a data text into field values by the configured definitions: each definition whose
    /// expression matches the text gives the value of each of its groups to the field named for it.
    /// Example: expression "D=(?&lt;d&gt;[\d.]+)" with {"d": "Depth"} defines "D=12.5;" as Depth = 12.5.
    /// </summary>
    public class DataDefiningService(IDataDefinitionProvider dataDefinitionProvider)
    {
        /// <summary>
        /// The definitions are read on every call, so a changed definition applies to the next text.
        /// Later definitions overwrite a field that earlier ones defined.
        /// </summary>
        public Dictionary<string, string> Define(string data)
        {
            var values = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(data))
            {
                return values;
            }

            foreach (var definition in dataDefinitionProvider.GetDefinitions())
            {
                var match = Regex.Match(data, definition.Expression);
                if (!match.Success)
                {
                    continue;
                }

                foreach (var (group, field) in definition.Definitions)
                {
                    var matched = match.Groups[group];
                    if (matched.Success)
                    {
                        values[field] = matched.Value;
                    }
                }
            }

            return values;
        }
    }
}
