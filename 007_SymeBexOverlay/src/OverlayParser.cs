/*
 * Rebuilds an overlay view model from JSON shaped like BaseOverlayVM.ToJSON output, with OwnerID,
 * ID, Type and a Components array. ParseJsonOverlay checks the text and resolves the Type name. It
 * then picks the constructor with the most parameters, fills its arguments by parameter name from
 * the JSON or the IoC container, and creates the instance. Next it copies each Components entry,
 * by position, onto the writable properties of the matching component, using ConvertJsonValue for
 * conversion. Failed checks return null, while malformed JSON makes JsonDocument.Parse throw out
 * of the method.
 */
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Interfaces;
using SymeBex.Overlay.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace SymeBex.Overlay
{
    public class OverlayParser : IParser
    {
        /// <summary>
        /// Container that supplies the settings, dispatcher, timer and communicator arguments for
        /// the chosen constructor.
        /// </summary>
        private readonly SimpleIoc ioc;

        public OverlayParser(SoldeNia.Core.Desktop.IOC.SimpleIoc ioc)
        {
                this.ioc = ioc;
        }

        /// <summary>
        /// IParser entry point; the result is the view model or null.
        /// </summary>
        public object Parse(string data) => ParseJsonOverlay(data);

        public BaseOverlayVM? ParseJsonOverlay(string data)
        {
            // Any text shorter than 26 characters is rejected before parsing.
            if (string.IsNullOrWhiteSpace(data) || data.Length < 26)
                return null;

            // Text after the last closing brace is dropped, so "{...}\r\n" parses as "{...}"; the
            // text must also begin with '{'.
            int lastIndex = data.LastIndexOf('}');
            if (!data.StartsWith("{", StringComparison.Ordinal) || lastIndex == -1)
                return null;

            using var jsonDoc = JsonDocument.Parse(data[..(lastIndex + 1)]);
            {
                var root = jsonDoc.RootElement;
                if (!root.TryGetProperty("Type", out var typeProp)) return null;
                // A missing or null Type string becomes empty, so GetType yields null and the
                // method returns null.
                var type = Type.GetType(typeProp.GetString() ?? string.Empty);

                if (type == null || type.IsAbstract || !typeof(BaseOverlayVM).IsAssignableFrom(type)) return null;

                var constructorParams = new List<object>();
                var constructors = type.GetConstructors();
                if (constructors.Length == 0) return null;

                // Ties between constructors of equal length keep the first one returned by
                // GetConstructors.
                var longestCtor = GetLongestParamList(constructors);

                // OwnerID also names the settings and timer instances to fetch; when it is absent
                // or empty, the key "1" is used.
                string? id = null;
                if(root.TryGetProperty("OwnerID", out var ownerIDProp))
                    id = ownerIDProp.GetString();

                // Parameters are matched by their lower-cased name, and any other name adds no
                // argument, leaving the list shorter than the constructor's parameter list.
                foreach (string param in longestCtor.GetParameters().Select(p => p.Name))
                {
                    switch (param?.ToLowerInvariant())
                    {
                        case "id":
                            // ToString gives the string value for a JSON string and the raw text
                            // for a number, so 3 becomes "3".
                            if (!root.TryGetProperty("ID", out var idProp)) return null;
                            constructorParams.Add(idProp.ToString());
                            break;
                        case "settings":
                            constructorParams.Add(ioc.GetInstance<ISettingsService>(string.IsNullOrEmpty(id) ? "1" : id));
                            break;
                        case "dispatcher":
                            constructorParams.Add(ioc.GetInstance<IDispatcher>());
                            break;
                        case "timer":
                            constructorParams.Add(ioc.GetInstance<IRecordingTimer>(string.IsNullOrEmpty(id) ? "1" : id));
                            break;
                        case "communicators":
                            constructorParams.Add(ioc.GetInstance<IEnumerable<SoldeNia.WPF.Infrastructure.Communication.ICommunicator>>());
                            break;
                        case "matcherproperties":
                            if (!root.TryGetProperty("ID", out var propId)) return null;

                            // The file path comes from the base directory and the ID, so ID 3
                            // gives "<base>\Settings\MatcherProperties3.xml".
                            var settings = new SubCXDoc($"{AppDomain.CurrentDomain.BaseDirectory}\\Settings\\MatcherProperties{propId}.xml", false);
                            constructorParams.Add(settings);
                            break;
                        default:
                            break;
                    }
                }

                // The collected list is spread into the object array handed to the constructor.
                if (Activator.CreateInstance(type, [.. constructorParams]) is not BaseOverlayVM target)
                    return null;

                // OwnerID is assigned after construction; it is null when the JSON has none.
                target.OwnerID = id;
                // --- Property Comparison and Assignment ---
                if (!root.TryGetProperty("Components", out var components)) return target;

                if (components.ValueKind != JsonValueKind.Array) return target;

                // Holds every property of every component and is used only to return early when
                // there are none.
                var targetProps = target.Components?.SelectMany(c => c.GetType().GetProperties()).ToList();

                if (targetProps == null || targetProps.Count == 0) return target;

                // BaseOverlayVM adds the overlay itself first, so JSON entry 0 maps onto the
                // overlay; for a CommunicationOverlayVM, entry 1 maps onto its Matcher. Extra JSON
                // entries get null and are skipped.
                var componentList = target.Components.ToList();
                int componentIndex = 0;
                foreach (var jsonElement in components.EnumerateArray())
                {
                    var component = componentList.ElementAtOrDefault(componentIndex++);
                    if (component != null && jsonElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var jsonProperty in jsonElement.EnumerateObject())
                        {
                            // Property names must match the JSON names exactly, including case.
                            foreach (var property in component.GetType().GetProperties().Where(p => p.Name == jsonProperty.Name))
                            {
                                if (property == null || !property.CanWrite) continue;

                                try
                                {
                                    // Use a more robust conversion that handles nulls, enums, and common types
                                    var value = ConvertJsonValue(jsonProperty.Value, property.PropertyType);
                                    // A conversion or assignment error is swallowed for this
                                    // property alone, so the remaining properties are still
                                    // applied.
                                    property.SetValue(component, value);
                                }
                                catch { } // Skip if type mismatch occurs during assignment
                            }
                        }
                    }
                }
                return target;
            }
        }

        /// <summary>
        /// Turns one JSON value into the target type, unwrapping Nullable first. JSON null always
        /// yields null, and a string target takes the text, so 24 becomes "24".
        /// </summary>
        private static object? ConvertJsonValue(JsonElement element, Type targetType)
        {
            Type underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (element.ValueKind == JsonValueKind.Null) return null;

            if(underlyingType == typeof(string))
                return element.ToString();

            // Handle Enums
            if (underlyingType.IsEnum)
            {
                var stringValue = element.ToString();
                // Accepts names in any case or numeric text; on failure it throws, and the caller
                // skips the property.
                if (Enum.TryParse(underlyingType, stringValue, ignoreCase: true, out var result))
                    return result;
                throw new InvalidOperationException($"Could not convert '{stringValue}' to enum {underlyingType.Name}.");
            }

            // Handle Guid
            if (underlyingType == typeof(Guid))
                return element.ValueKind == JsonValueKind.String
                    ? Guid.Parse(element.GetString())
                    : Guid.Parse(element.ToString());

            // Handle common primitives with specific JsonElement methods
            if (underlyingType == typeof(bool))
                return element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False ? element.GetBoolean() : Convert.ChangeType(element.ToString(), underlyingType);
            // A non-number kind falls back to parsing the text, so the JSON string "5000" becomes
            // 5000, while unparsable text throws.
            if (underlyingType == typeof(int))
                return element.ValueKind == JsonValueKind.Number ? element.GetInt32() : Convert.ChangeType(element.ToString(), underlyingType);
            if (underlyingType == typeof(long))
                return element.ValueKind == JsonValueKind.Number ? element.GetInt64() : Convert.ChangeType(element.ToString(), underlyingType);
            if (underlyingType == typeof(double))
                return element.ValueKind == JsonValueKind.Number ? element.GetDouble() : Convert.ChangeType(element.ToString(), underlyingType);
            if (underlyingType == typeof(float))
                return element.ValueKind == JsonValueKind.Number ? element.GetSingle() : Convert.ChangeType(element.ToString(), underlyingType);
            if (underlyingType == typeof(decimal))
                return element.ValueKind == JsonValueKind.Number ? element.GetDecimal() : Convert.ChangeType(element.ToString(), underlyingType);
            // A JSON string is read by GetDateTime, which expects an ISO 8601 date.
            if (underlyingType == typeof(DateTime))
                return element.ValueKind == JsonValueKind.String ? element.GetDateTime() : Convert.ChangeType(element.ToString(), underlyingType);

            // Fallback to built-in deserializer for complex POCOs/nested objects
            return JsonSerializer.Deserialize(element.GetRawText(), targetType);
        }

        /// <summary>
        /// Returns the first constructor with the most parameters, or null for an empty sequence;
        /// the caller rules out the empty case.
        /// </summary>
        private ConstructorInfo GetLongestParamList(IEnumerable<ConstructorInfo> ctors)
        {
            ConstructorInfo target = null;
            foreach (var ctor in ctors)
            {
                if (target == null || (ctor.GetParameters().Length > target.GetParameters().Length))
                        target = ctor;
            }
            return target;
        }
    }
}
