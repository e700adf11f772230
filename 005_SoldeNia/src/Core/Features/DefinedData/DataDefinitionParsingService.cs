using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.Core.Features.DefinedData
{
    /// <summary>
    /// Defines every text the relay receives and raises the values, with the text's source as
    /// sender; a text that defines nothing raises nothing.
    /// </summary>
    public class DataDefinitionParsingService : IDataDefinitionParsingService
    {
        private readonly DataDefiningService dataDefiningService;

        public DataDefinitionParsingService(DataRelayService dataRelayService, DataDefiningService dataDefiningService)
        {
            this.dataDefiningService = dataDefiningService;
            dataRelayService.DataReceived += DataRelayService_DataReceived;
        }

        public event EventHandler<Dictionary<string, string>> DataDefined;

        private void DataRelayService_DataReceived(object sender, string e)
        {
            var values = dataDefiningService.Define(e);
            if (values.Count > 0)
            {
                DataDefined?.Invoke(sender, values);
            }
        }
    }
}
