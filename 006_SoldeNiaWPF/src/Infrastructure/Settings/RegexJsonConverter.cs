/*
 * Stores a Regex in JSON as a plain string holding its pattern, and builds a new Regex from that
 * string on reading.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// Writes a <see cref="Regex"/> as its pattern.
    /// </summary>
    public class RegexJsonConverter : JsonConverter<Regex>
    {
        /// <summary>
        /// A JSON null gives a null Regex; any other string is compiled as a new pattern, which
        /// throws on invalid syntax.
        /// </summary>
        public override Regex Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.GetString() is { } pattern ? new Regex(pattern) : null;

        /// <summary>
        /// Regex.ToString returns the constructor's pattern, so Read can rebuild it.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Regex value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }
}
