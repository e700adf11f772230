using System.IO;
using System.Text.Json;

namespace SoldeNia.WPF.Features.DataDefinition
{
    /// <summary>
    /// Reads the data definitions from Settings\DataDefinitions.json, a JSON list of definitions.
    /// A missing file gives no definitions.
    /// </summary>
    public class FileDataDefinitionProvider : IDataDefinitionProvider
    {
        public const string DefinitionsFile = "./Settings/DataDefinitions.json";

        public IEnumerable<DataDefinition> GetDefinitions()
        {
            if (!File.Exists(DefinitionsFile))
            {
                return [];
            }

            return JsonSerializer.Deserialize<List<DataDefinition>>(File.ReadAllText(DefinitionsFile)) ?? [];
        }
    }
}
