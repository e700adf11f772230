/*
 * Converts a DirectoryInfo to and from a JSON string that holds its path.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// Writes a <see cref="DirectoryInfo"/> as its full path.
    /// </summary>
    public class DirectoryInfoJsonConverter : JsonConverter<DirectoryInfo>
    {
        /// <summary>
        /// An empty string reads as null; any other path, relative or not, becomes a DirectoryInfo
        /// without checking that the folder exists.
        /// </summary>
        public override DirectoryInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.GetString() is { Length: > 0 } path ? new DirectoryInfo(path) : null;

        /// <summary>
        /// FullName makes a relative path absolute, resolved against the current directory when it
        /// is written.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DirectoryInfo value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.FullName);
    }
}
