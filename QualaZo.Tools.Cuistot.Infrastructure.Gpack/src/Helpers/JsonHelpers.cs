/*
 * Gathers the Json.NET settings used for packages and for diagnostic output, plus text helpers
 * built on them. Package settings and serializers camel-case property names but leave dictionary
 * keys alone. They write enums, Version values and byte arrays through converters, and they
 * restrict embedded type names to a caller-supplied lookup table through
 * KnownTypeNameSerializationBinder. GetSerializer writes type names for every object and
 * collection, so each such type must be in the table. The diagnostic helpers instead share one
 * settings instance that has type names on every value and no binder, and PrettyJson re-indents
 * their single-line output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QualaZo.Tools.Cuistot.Common.Extensions;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Helpers
{
    /// <summary>
    /// Toolset to work with json serialization and deserialization.
    /// </summary>
    public static class JsonHelpers
    {
        private const string IndentString = "\t";
        /// <summary>
        /// The settings are built once, on first use by SerializeAdditionalInfo or
        /// SerializeExceptionInfo, and both share them afterwards. Lazy's default mode lets only
        /// one thread run the factory.
        /// </summary>
        private static readonly Lazy<JsonSerializerSettings> UnsafeSerializationSettings = new Lazy<JsonSerializerSettings>(GetUnsafeSerializerSettings);

        /// <summary>
        /// Transform a Json string to be more human readable.
        /// </summary>
        /// <returns></returns>
        public static string PrettyJson(string str)
        {
            // This is a single pass over the characters. indentLevel counts open braces and
            // brackets outside strings, and quoted tells whether the current character is inside a
            // string literal, so structural characters within strings are copied untouched.
            var indentLevel = 0;
            var quoted = false;
            var sb = new StringBuilder();
            for (var index = 0; index < str.Length; index++)
            {
                var ch = str[index];
                switch (ch)
                {
                    case '{':
                    case '[':
                        sb.Append(ch);
                        if (!quoted)
                        {
                            sb.AppendLine();
                            // An opening brace or bracket starts a new line indented one level
                            // deeper. For {"a":1} the output is {, a newline, a tab, "a": 1, a
                            // newline, then }.
                            Enumerable.Range(0, ++indentLevel).ForEach(item => sb.Append(IndentString));
                        }
                        break;
                    case '}':
                    case ']':
                        if (!quoted)
                        {
                            sb.AppendLine();
                            // More closing than opening characters make indentLevel negative, and
                            // Enumerable.Range then throws ArgumentOutOfRangeException.
                            Enumerable.Range(0, --indentLevel).ForEach(item => sb.Append(IndentString));
                        }
                        sb.Append(ch);
                        break;
                    case '\"':
                        sb.Append(ch);
                        var escaped = false;
                        var idx = index;
                        // This counts the backslashes immediately before the quote. An odd count
                        // means the quote is escaped and does not toggle the string state, so \\"
                        // ends a string but \" does not.
                        while (idx > 0 && str[--idx] == '\\')
                            escaped = !escaped;
                        if (!escaped)
                            quoted = !quoted;
                        break;
                    case ',':
                        sb.Append(ch);
                        if (!quoted)
                        {
                            sb.AppendLine();
                            // Each comma outside a string starts a new line at the current depth.
                            Enumerable.Range(0, indentLevel).ForEach(item => sb.Append(IndentString));
                        }
                        break;
                    case ':':
                        sb.Append(ch);
                        if (!quoted)
                            sb.Append(" ");
                        break;
                    // Spaces outside strings are dropped so that the new layout replaces existing
                    // spacing. Tabs and line breaks fall to the default case and are kept.
                    case ' ':
                        if (quoted)
                            sb.Append(ch);
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Common settings for JSON serialization and deserialization.
        /// </summary>
        public static JsonSerializerSettings GetJsonSettings(Dictionary<string, Type> typeLookupTable) => new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy
                {
                    ProcessDictionaryKeys = false,
                    OverrideSpecifiedNames = true
                }
            },
            // Auto: the collections of the manifest are not in the binder's table, so "All" could never save one.
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new KnownTypeNameSerializationBinder(typeLookupTable),
            Converters = { new StringEnumConverter(), new VersionConverter(), new ByteArrayConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Get new serializer.
        /// </summary>
        public static JsonSerializer GetSerializer(Dictionary<string, Type> typeLookupTable) => new JsonSerializer
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy
                {
                    ProcessDictionaryKeys = false,
                    OverrideSpecifiedNames = true
                }
            },
            TypeNameHandling = TypeNameHandling.All,
            SerializationBinder = new KnownTypeNameSerializationBinder(typeLookupTable),
            Converters =
            {
                new StringEnumConverter(),
                new VersionConverter(),
                new ByteArrayConverter()
            },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Serialize datum with additional information.
        /// </summary>
        /// <param name="additionalInfo">Contains additional information to embed in the exception.</param>
        /// <returns></returns>
        public static IDictionary<string, string> SerializeAdditionalInfo(IDictionary<string, object> additionalInfo)
        {
            // A null dictionary yields an empty one rather than null.
            if (additionalInfo == null)
                return new Dictionary<string, string>(0);

            var serialized = new Dictionary<string, string>();

            foreach (var kvp in additionalInfo)
            {
                string serializedValue;

                // Common scalars are written as plain text, so {"count": 3, "version": new
                // Version(1, 2)} becomes {"count": "3", "version": "1.2"}. Doubles use the "G"
                // format.
                if (kvp.Value is string)
                {
                    serializedValue = (string)kvp.Value;
                }
                else if (kvp.Value is int)
                {
                    serializedValue = ((int)kvp.Value).ToString();
                }
                else if (kvp.Value is long)
                {
                    serializedValue = ((long)kvp.Value).ToString();
                }
                else if (kvp.Value is double)
                {
                    serializedValue = ((double)kvp.Value).ToString("G");
                }
                else if (kvp.Value is Version)
                {
                    serializedValue = ((Version)kvp.Value).ToString();
                }
                else
                {
                    // Everything else, including a null value, goes through Json.NET with type
                    // names on every object; a null value becomes the text null.
                    serializedValue = JsonConvert.SerializeObject(kvp.Value, UnsafeSerializationSettings.Value);
                }

                // Add cannot meet a duplicate key here, because the keys come from a dictionary.
                serialized.Add(kvp.Key, serializedValue);
            }

            return serialized;
        }

        /// <summary>
        /// Serialize exceptions including references.
        /// </summary>
        /// <param name="additionalInfo">Contains additional information to embed in the exception.</param>
        /// <param name="readable">Indicates whether the implementation will return a single line of text or a readable block of text.</param>
        /// <returns></returns>
        public static string SerializeExceptionInfo(Exception additionalInfo, bool readable = false)
        {
            // A null exception yields an empty string.
            if (additionalInfo == null)
                return string.Empty;

            // The concrete exception type is recorded in $type, because these settings write type
            // names on every object.
            var json = JsonConvert.SerializeObject(additionalInfo, typeof(Exception), UnsafeSerializationSettings.Value);

            return readable ? PrettyJson(json) : json;
        }

        /// <summary>
        /// Settings unsafe for serialization and deserialization.
        /// </summary>
        private static JsonSerializerSettings GetUnsafeSerializerSettings() => new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy
                {
                    ProcessDictionaryKeys = false,
                    OverrideSpecifiedNames = true
                }
            },
            TypeNameHandling = TypeNameHandling.All,
            Converters = { new StringEnumConverter(), new VersionConverter(), new ByteArrayConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
    }
}
