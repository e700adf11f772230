using System.Collections.Generic;
using System.Globalization;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// The camera's state as "group.Key" to text pairs, as "/state/full" and "/state/partial"
    /// return it; each view model reads the keys it shows.
    /// </summary>
    public class RayfinState
    {
        private readonly Dictionary<string, string> values;

        /// <summary>
        /// A null dictionary (no reply) gives an empty state.
        /// </summary>
        public RayfinState(Dictionary<string, string> values)
        {
            this.values = values ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// False, with the default value, when the key is missing, empty or does not convert to T.
        /// Numbers are read in the invariant culture.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            value = default;
            if (!values.TryGetValue(key, out var text) || text == null)
            {
                return false;
            }

            try
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                return false;
            }
        }
    }
}
