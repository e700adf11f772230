// Stand-in for the Swan helper library that comes with EmbedIO (not served by any registry): the one
// string extension the files call.
namespace Swan
{
    public static class StringExtensions
    {
        /// <summary>"true"/"false" in any case, or a number (non-zero is true); anything else is false.</summary>
        public static bool ToBoolean(this string value)
        {
            value = value?.Trim();
            if (bool.TryParse(value, out bool result))
                return result;
            return long.TryParse(value, out long number) && number != 0;
        }
    }
}
