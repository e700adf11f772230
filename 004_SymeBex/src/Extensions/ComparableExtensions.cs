namespace SymeBex.Extensions
{
    /// <summary>
    /// Range helpers for comparable values.
    /// </summary>
    public static class ComparableExtensions
    {
        /// <summary>
        /// The value kept within min and max, e.g. 120.Clamp(1, 100) gives 100 and 0.Clamp(1, 100)
        /// gives 1.
        /// </summary>
        public static T Clamp<T>(this T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
            {
                return min;
            }

            return value.CompareTo(max) > 0 ? max : value;
        }
    }
}
