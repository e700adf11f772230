using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace SoldeNia.WPF.Infrastructure.Settings
{
    /// <summary>
    /// Writes a <see cref="Rect"/> as its invariant text "x,y,width,height" ("Empty" for
    /// Rect.Empty).
    /// </summary>
    public class RectJsonConverter : JsonConverter<Rect>
    {
        public override Rect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            Rect.Parse(reader.GetString());

        public override void Write(Utf8JsonWriter writer, Rect value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
    }
}
