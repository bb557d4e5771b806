using Newtonsoft.Json.Linq;
using System;
using Lantedor.Text;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Class that formats a string containing a payload.
    /// </summary>
    public static class PayloadFormatter
    {
        private static readonly char[] FormatChars = { '[', ']' };

        /// <summary>
        /// Format a message by replacing the format properties [] with its json value
        /// </summary>
        public static string FormatMessage(string message, string payload)
        {
            if (String.IsNullOrEmpty(payload))
            {
                return message;
            }

            return FormatMessage(message, JToken.Parse(payload));
        }

        /// <summary>
        /// Format a message by replacing the format properties [] with its json value
        /// </summary>
        public static string FormatMessage(string message, JToken payload)
        {
            JObject payloadObj = payload as JObject;

            if (payloadObj == null)
                return message;

            if (message.IndexOfAny(FormatChars) == -1)
                return message;

            var sb = StringBuilderCache.Acquire(message.Length);
            sb.Append(message);
            foreach (var prop in payloadObj.Properties())
            {
                sb.Replace("[" + prop.Name + "]", prop.Value.ToString());
            }
            return StringBuilderCache.GetStringAndRelease(sb);
        }
    }
}
