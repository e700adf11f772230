namespace SymeBex.Helpers
{
    /// <summary>
    /// Number conversions.
    /// </summary>
    public static class Numbers
    {
        /// <summary>
        /// Binary gigabytes: 1,073,741,824 bytes give 1.
        /// </summary>
        public static double BytesToGB(long bytes) => bytes / 1073741824.0;

        /// <summary>
        /// Maps a value from one range onto another, e.g. 50 in 0..100 onto 0..255 gives 127.5.
        /// </summary>
        public static double ConvertRange(double value, double oldMin, double oldMax, double newMin, double newMax)
        {
            if (oldMax == oldMin)
            {
                throw new ArgumentException("The source range is empty.");
            }

            return newMin + (value - oldMin) * (newMax - newMin) / (oldMax - oldMin);
        }
    }
}
