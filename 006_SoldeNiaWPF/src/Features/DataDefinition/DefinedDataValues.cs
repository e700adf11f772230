namespace SoldeNia.WPF.Features.DataDefinition
{
    /// <summary>
    /// The latest value of each field one data source has defined.
    /// </summary>
    public class DefinedDataValues
    {
        private readonly Dictionary<string, string> values = new();

        public IReadOnlyDictionary<string, string> GetData()
        {
            lock (values)
            {
                return new Dictionary<string, string>(values);
            }
        }

        /// <summary>
        /// Stores the values and tells whether any field was new.
        /// </summary>
        public bool Update(IDictionary<string, string> defined)
        {
            lock (values)
            {
                bool newField = false;
                foreach (var pair in defined)
                {
                    newField |= !values.ContainsKey(pair.Key);
                    values[pair.Key] = pair.Value;
                }

                return newField;
            }
        }
    }
}
