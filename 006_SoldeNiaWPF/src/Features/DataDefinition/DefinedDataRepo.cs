using SoldeNia.Core.Features.DefinedData;
using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Features.DataDefinition
{
    /// <summary>
    /// Keeps the latest defined values of every data source: each text a source sends through the
    /// relay is defined into field values, stored under that source, and raised through DataUpdated
    /// with the source as sender. FieldsUpdated is raised when a field name is seen for the first time.
    /// </summary>
    public class DefinedDataRepo : IDefinedDataRepo
    {
        private readonly DataDefiningService dataDefiningService;
        private readonly object sync = new();

        public DefinedDataRepo(DataRelayService dataRelayService, DataDefiningService dataDefiningService)
        {
            this.dataDefiningService = dataDefiningService;
            dataRelayService.DataReceived += DataRelayService_DataReceived;
        }

        public event EventHandler<Dictionary<string, string>> DataUpdated;

        public event EventHandler FieldsUpdated;

        /// <summary>
        /// The latest values of all sources together; a field that several sources define holds
        /// the value of the last one.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> CombinedData
        {
            get
            {
                lock (sync)
                {
                    var combined = new Dictionary<string, string>();
                    foreach (var values in Data.Values)
                    {
                        foreach (var pair in values.GetData())
                        {
                            combined[pair.Key] = pair.Value;
                        }
                    }

                    return combined;
                }
            }
        }

        /// <summary>
        /// The latest values by source.
        /// </summary>
        public Dictionary<object, DefinedDataValues> Data { get; } = new();

        private void DataRelayService_DataReceived(object sender, string e)
        {
            var defined = dataDefiningService.Define(e);
            if (sender is null || defined.Count == 0)
            {
                return;
            }

            bool newFields;
            lock (sync)
            {
                if (!Data.TryGetValue(sender, out var values))
                {
                    values = new DefinedDataValues();
                    Data[sender] = values;
                }

                newFields = values.Update(defined);
            }

            DataUpdated?.Invoke(sender, defined);
            if (newFields)
            {
                FieldsUpdated?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
