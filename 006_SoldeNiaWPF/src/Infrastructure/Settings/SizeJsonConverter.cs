/*
 * Serializes System.Drawing.Size as a JSON object with Width and Height numbers and reads the same
 * shape back.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// Writes a <see cref="System.Drawing.Size"/> as {"Width":w,"Height":h}.
    /// </summary>
    public class SizeJsonConverter : JsonConverter<System.Drawing.Size>
    {
        public override System.Drawing.Size Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole object and moves the reader past it, as Read must;
            // disposing the document returns its pooled buffers.
            using var document = JsonDocument.ParseValue(ref reader);
            var root = document.RootElement;
            // A missing property or a non-integer value throws, so these names must match Write's
            // exactly.
            return new System.Drawing.Size(root.GetProperty("Width").GetInt32(), root.GetProperty("Height").GetInt32());
        }

        public override void Write(Utf8JsonWriter writer, System.Drawing.Size value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("Width", value.Width);
            writer.WriteNumber("Height", value.Height);
            writer.WriteEndObject();
        }
    }
}
