using System;
using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Security
{
    /// <summary>
    /// Provides the ability to generate and validate a 'ValidationMessage'.
    /// </summary>
    public class ValidationMessage : IValidationMessage
    {
        private static readonly TimeSpan MaxTimeDifference = TimeSpan.FromMinutes(5);
        private static readonly IsoDateTimeConverter DatetimeConverter = new IsoDateTimeConverter {DateTimeFormat = "o"};

        /// <summary>
        /// Timestamp when the validation message was created.
        /// </summary>
        [JsonProperty]
        public DateTime Timestamp { get; }

        /// <summary>
        /// Constructor that automatically sets timestamp to be the <see cref="DateTime.UtcNow"/>.
        /// </summary>
        public ValidationMessage()
        {
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Constructor to help with the serialization/deserialization of the 'ValidationMessage'.
        /// </summary>
        /// <param name="timestamp">Timestamp of the validation message.</param>
        [JsonConstructor]
        public ValidationMessage(DateTime timestamp)
        {
            Timestamp = timestamp;
        }

        /// <summary>
        /// Try and deserialize a 'ValidationMessage' from a string.
        /// </summary>
        /// <param name="serializedMessage">Serialized 'ValidationMessage'.</param>
        /// <param name="validationMessage">Deserialized 'ValidationMessage'.</param>
        public Response TryDeserialize(string serializedMessage, out ValidationMessage validationMessage)
        {
            Guard.CheckForEmptyString(serializedMessage, nameof(serializedMessage));

            var response = new Response();
            validationMessage = null;

            try
            {
                validationMessage = JsonConvert.DeserializeObject<ValidationMessage>(serializedMessage, DatetimeConverter);
            }
            catch (Exception)
            {
                response.SetErrorMessage("Failed to deserialize the validation message from the header.");
            }

            return response;
        }

        /// <summary>
        /// Try and serialize a 'ValidationMessage' to a string.
        /// </summary>
        /// <param name="validationMessage">'ValidationMessage' to serialize.</param>
        /// <param name="message">Serialized 'ValidationMessage'.</param>
        public Response TrySerialize(ValidationMessage validationMessage, out string message)
        {
            Guard.CheckForNullArgument(validationMessage, nameof(validationMessage));

            var response = new Response();
            message = string.Empty;

            try
            {
                message = JsonConvert.SerializeObject(validationMessage, DatetimeConverter);
            }
            catch (Exception)
            {
                response.SetErrorMessage($"Failed to serialize the validation message {validationMessage}.");
            }

            return response;
        }
    }
}
