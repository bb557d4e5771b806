/*
 * Turns a log payload into JSON text: null becomes an empty string, a string is returned
 * unchanged, and any other object is serialized with Json.NET into a builder taken from
 * StringBuilderCache. The StringWriter, JsonTextWriter and JsonSerializer are kept per thread in
 * the [ThreadStatic] fields and are rebuilt only when the cache hands back a different builder
 * instance than the one they were bound to.
 */
using System;
using System.IO;
using System.Text;
using Lantedor.Text;
using Newtonsoft.Json;

namespace Lantedor.Diagnostics.Logging.Core
{
    public static class PayloadJsonSerializer
    {
        /// <summary>
        /// Serializes a payload to its JSON string representation
        /// </summary>
        public static string Serialize(object payload, bool indented = false)
        {
            if (payload == null)
                return "";

            var payloadStr = payload as string;
            if (payloadStr != null)
                return payloadStr;

            var sb = StringBuilderCache.Acquire(360);
            if (!ReferenceEquals(sb, t_lastStringBuilder))
            {
                t_lastStringBuilder = sb;
                t_stringWriter = new StringWriter(sb);
                t_jsonWriter = new JsonTextWriter(t_stringWriter);
            }

            if (t_serializer == null)
                t_serializer = JsonSerializer.CreateDefault();

            try
            {
                // The serializer is shared by every call on this thread, so the formatting has to
                // be set again on each call.
                t_serializer.Formatting = indented ? Formatting.Indented : Formatting.None;
                t_serializer.Serialize(t_jsonWriter, payload);
            }
            catch (Exception ex)
            {
                // On failure the partial output is discarded and fresh writers are bound to the
                // same builder, so the result is a JSON object whose PayloadError holds the
                // exception text. If that also throws, a fixed literal is written and
                // t_lastStringBuilder is cleared so the next call rebuilds the writers.
                sb.Length = 0;
                t_stringWriter = new StringWriter(sb);
                t_jsonWriter = new JsonTextWriter(t_stringWriter);
                try
                {
                    t_serializer.Serialize(t_jsonWriter, new { PayloadError = ex.ToString() });
                }
                catch
                {
                    t_lastStringBuilder = null;
                    sb.Length = 0;
                    sb.Append(@"{""PayloadError"":""Unknown""}");
                }
            }

            return StringBuilderCache.GetStringAndRelease(sb);
        }

        [ThreadStatic]
        private static StringBuilder t_lastStringBuilder;

        [ThreadStatic]
        private static StringWriter t_stringWriter = null;

        [ThreadStatic]
        private static JsonTextWriter t_jsonWriter = null;

        [ThreadStatic]
        private static JsonSerializer t_serializer = null;
    }
}
