using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Lantedor.Communication
{
    /// <summary>
    /// Base message class
    /// </summary>
    [MessageContract]
    public abstract class SecureMessage
    {
        /// <summary>
        /// SecurityAction
        /// </summary>
        [MessageHeader(Name = "LantedorSecurityAction", MustUnderstand = false)]
        public string SecurityAction;

        /// <summary>
        /// SessionId
        /// </summary>
        [MessageHeader(Name = "LantedorSecureSessionId", MustUnderstand = false)]
        public Guid SessionId;

        /// <summary>
        /// Retrieves the name of the action
        /// </summary>
        /// <returns></returns>
        public string GetActionName()
        {
            object[] array = GetType().GetCustomAttributes(typeof(SecurityMessageActionAttribute), false);
            foreach (object o in array)
            {
                SecurityMessageActionAttribute attribute = o as SecurityMessageActionAttribute;
                if (attribute != null)
                {
                    return attribute.SecurityAction;
                }
            }

            return String.Empty;
        }
    }

    /// <summary>
    /// Attribute for denoting the security action for messages
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class SecurityMessageActionAttribute : Attribute
    {
        internal string SecurityAction { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="actionName">Name of the action</param>
        public SecurityMessageActionAttribute(string actionName)
        {
            SecurityAction = actionName;
        }
    }

    /// <summary>
    /// Asks for a session key to the channel
    /// </summary>
    [System.ServiceModel.MessageContract]
    [SecurityMessageAction("LantedorOpenSessionRequestAction")]
    public class OpenSessionRequest : SecureMessage
    {
        /// <summary>
        /// Client's RSA public key for asymmetric encryption
        /// </summary>
        [System.ServiceModel.MessageBodyMember(Name = "LantedorSharedPublicToken")]
        public string RsaPublicKey { get; set; }
    }

    /// <summary>
    /// Contains the session key
    /// </summary>
    [System.ServiceModel.MessageContract]
    [SecurityMessageAction("LantedorOpenSessionResponseAction")]
    public class OpenSessionResponse : SecureMessage
    {
        /// <summary>
        /// Server's RSA public key for asymmetric encryption
        /// </summary>
        [System.ServiceModel.MessageBodyMember(Name = "LantedorSharedPublicToken")]
        public string RsaPublicKey { get; set; }

        /// <summary>
        /// Salt for key generation
        /// </summary>
        [System.ServiceModel.MessageBodyMember(Name = "LantedorEncryptionData1")]
        public byte[] SaltBytes { get; set; }

        /// <summary>
        /// key phrase for symetric encryption
        /// </summary>
        [System.ServiceModel.MessageBodyMember(Name = "LantedorEncryptionData2")]
        public byte[] KeyPhrase { get; set; }
        
        /// <summary>
        /// init vector for symetric encryption
        /// </summary>
        [System.ServiceModel.MessageBodyMember(Name = "LantedorEncryptionData3")]
        public byte[] VectorPhrase { get; set; }
    }

    /// <summary>
    /// Notification for resetting the session
    /// </summary>
    [System.ServiceModel.MessageContract]
    [SecurityMessageAction("LantedorPingSessionCommandAction")]
    public class ResetSessionCommand : SecureMessage
    {
    }

    /// <summary>
    /// Wrapper around exception thrown in a secure message exchange session
    /// </summary>
    [Serializable]
    [DataContract]
    [Lantedor.Serialization.BackwardCompatibilityIgnore(true)]
    public sealed class SecurityMessageException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the SecurityMessageException class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message"> The message that describes the error. </param>
        /// <param name="inner"> The exception that caused the current exception. </param>
        public SecurityMessageException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SecurityMessageException class with serialized data.
        /// </summary>
        /// <param name="info"> The SerializationInfo that holds the serialized object data about the exception being thrown. </param>
        /// <param name="context"> The StreamingContext that contains contextual information about the source or destination. </param>
        public SecurityMessageException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SecurityMessageException class with a specified error message.
        /// </summary>
        /// <param name="message"> The message that describes the error. </param>
        public SecurityMessageException(string message) : base(message)
        {
        }
    }
}
