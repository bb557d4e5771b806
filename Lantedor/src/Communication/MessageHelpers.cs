/*
 * The WCF message helpers of the secure session: conversion between the SecureMessage contracts
 * and WCF messages (with the LantedorSecurityAction header set from the contract's
 * SecurityMessageAction), the encrypted message contract, the XML form of a whole message that
 * gets encrypted, and the header and property readers of the inspectors.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Xml;

namespace Lantedor.Communication
{
    public static class SecureMessageNamespace
    {
        /// <summary>
        /// The namespace of the secure session headers (LantedorSecurityAction, LantedorSecureSessionId).
        /// </summary>
        public const string Value = "http://secure-session.internal.example/";
    }

    public sealed class MessageConverter<T> where T : SecureMessage
    {
        public static readonly MessageConverter<T> Instance = new MessageConverter<T>();

        private readonly TypedMessageConverter m_converter;
        private readonly string m_action;

        private MessageConverter()
        {
            var attribute = (SecurityMessageActionAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(SecurityMessageActionAttribute), false);
            m_action = attribute != null ? attribute.SecurityAction : string.Empty;
            m_converter = TypedMessageConverter.Create(typeof(T), m_action, SecureMessageNamespace.Value);
        }

        public T ConvertToTypedMessage(Message message)
        {
            return (T)m_converter.FromMessage(message);
        }

        public Message ConvertToBasicMessage(T message, MessageVersion version)
        {
            message.SecurityAction = m_action;
            return m_converter.ToMessage(message, version);
        }
    }

    [MessageContract]
    [SecurityMessageAction("LantedorHandleEncryptedMessageAction")]
    public class EncryptedMessage : SecureMessage
    {
        [MessageBodyMember]
        public byte[] InnerMessage { get; set; }

        [MessageBodyMember]
        public byte[] Signature { get; set; }
    }

    public static class MessageXmlSerializer
    {
        /// <summary>
        /// Writes the whole message (headers and body) as UTF-8 XML. The message is consumed.
        /// </summary>
        public static byte[] ConvertToXml(Message message)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlDictionaryWriter.CreateTextWriter(stream, Encoding.UTF8, false))
                {
                    message.WriteMessage(writer);
                    writer.Flush();
                }

                return stream.ToArray();
            }
        }

        public static Message ConvertFromXml(byte[] data, MessageVersion version)
        {
            var reader = XmlDictionaryReader.CreateTextReader(data, XmlDictionaryReaderQuotas.Max);
            return Message.CreateMessage(reader, int.MaxValue, version);
        }
    }

    public static class MessageExtensions
    {
        /// <summary>
        /// Gets the LantedorSecurityAction header, or null on a message of no secure session.
        /// </summary>
        public static string GetSecurityActionName(this Message message)
        {
            var index = message.Headers.FindHeader("LantedorSecurityAction", SecureMessageNamespace.Value);
            return index < 0 ? null : message.Headers.GetHeader<string>(index);
        }

        /// <summary>
        /// Gets "address:port" of the client that sent the message, or an empty string.
        /// </summary>
        public static string GetClientIpAddress(this Message message)
        {
            object property;
            if (message.Properties.TryGetValue(RemoteEndpointMessageProperty.Name, out property))
            {
                var endpoint = (RemoteEndpointMessageProperty)property;
                return endpoint.Address + ":" + endpoint.Port;
            }

            return string.Empty;
        }

        public static void CopyHeadersFrom(this Message target, Message source)
        {
            target.Headers.CopyHeadersFrom(source);
        }
    }
}
