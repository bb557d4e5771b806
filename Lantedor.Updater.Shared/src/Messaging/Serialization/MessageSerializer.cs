/*
 * Frames messages for transport and splits a byte buffer back into messages. Each frame is the
 * UTF-8 marker "|ENV|", then three BitConverter Int32 values (serializer version, message type,
 * body length), then the XML-serialized body. Each constructor builds one frame, using either the
 * endpoint's serializer version or the latest one. A special frame with type
 * VersionDetectorMessageType and a one-byte body announces the sender's version. Deserialize walks
 * a buffer frame by frame, returns the decoded messages and the index where unconsumed bytes
 * start, and skips ahead to the next marker when a header is corrupt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Shared.Messaging.Serialization
{
    [Serializable]
    public sealed class MessageSerializer<TMessage> where TMessage : IUpdaterMessage
    {
        #region "Public const"

        /// <summary>
        /// This is the latest version; SupportPing treats any version above 1 as supporting ping.
        /// </summary>
        public const int MessageSerializerVersion = 2;

        #endregion

        #region "Private const"

        private const string EnvelopHeader = @"|ENV|";
        private const int VersionDetectorMessageType = -1;

        #endregion

        #region Fields

        /// <summary>
        /// Offset of actual header length
        /// </summary>
        private static readonly int CompleteHeaderLength = Encoding.UTF8.GetBytes(EnvelopHeader).Length +
                                                   BitConverter.GetBytes(int.MinValue).Length +
                                                   BitConverter.GetBytes(int.MinValue).Length +
                                                   BitConverter.GetBytes(int.MinValue).Length;

        /// <summary>
        /// This is the body of the version detector frame; IsSerializerVersionMessage recognizes
        /// that frame by this exact body and by its total length.
        /// </summary>
        private static readonly byte[] VersionDetectorBytes = { 0xFF };

        #endregion

        #region "Public instance properties"

        /// <summary>
        /// Set once by BuildMessageBytes and holds the header followed by the body.
        /// </summary>
        public byte[] Bytes { get; private set; }

        #endregion

        #region "Creation"

        public MessageSerializer(IEndpoint endpoint, TMessage message) 
            : this(endpoint.MessageSerializerVersion, message)
        {            
        }

        /// <summary>
        /// Builds a serializer that will use the latest available message serializer version.
        /// Note that this means the serialized message is not compatible with older Updater client.
        /// If compatibility is required the MessageSerializer(IEndpoint, TMessage)
        /// </summary>
        /// <param name="message"></param>
        public MessageSerializer(TMessage message)
            : this(MessageSerializerVersion, message)
        {
        }

        /// <summary>
        /// This internal private constructor is used to build the "version detector" message envolope which is oblock of bytes that we send when we want to 
        /// discover the collaborator mesage serializer version. The actual version information is derived from the byte ebing sent ; we only process the header and 
        /// don't try to deserialize the body
        /// </summary>
        private MessageSerializer()
        {
            // Always stamps the latest version, so the receiver learns this side's newest
            // supported version from the header.
            BuildMessageBytes(VersionDetectorBytes, VersionDetectorMessageType, MessageSerializerVersion); //Message type -1 is the version informationobjects
        }

        /// <summary>
        /// Serialize a message using a specific version of the protocol. This is used when we build message to respond to a version discovery message.
        /// </summary>
        /// <param name="serializerVersion">The serializer version.</param>
        /// <param name="message">The message.</param>
        private MessageSerializer(int serializerVersion, TMessage message)
        {
            // Both the message id and the serializer are looked up by the runtime type of the
            // message, not by TMessage.
            int messageType = XmlMessageSerializers.GetMessageId(message.GetType());

            var serializer = XmlMessageSerializers.Get(message.GetType());

            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, message);

                BuildMessageBytes(ms.ToArray(), messageType, serializerVersion);
            }
        }

        #endregion

        #region "Public instance methods"

        public static List<TMessage> Deserialize(byte[] bytes, ref Int32 nextIndex)
        {
            var messages = new List<TMessage>();
            // Parsing starts at index 0 of the buffer; the returned nextIndex tells the caller how
            // many bytes were consumed.
            int currentIndex = 0;
            while (true)
            {
                try
                {
                    if (currentIndex >= bytes.Length)
                    {
                        break;
                    }
                    // Requires strictly more than the 17 header bytes, so a header with no body
                    // yet is left for a later call.
                    bool isHeaderComplete = IsHeaderComplete(currentIndex, bytes);
                    if (isHeaderComplete == false)
                    {
                        break;
                    }
                    MessageHeader messageHeader = ExtractHeaderInfo(currentIndex, bytes);

                    // A zero or negative length also stops parsing and leaves the frame
                    // unconsumed.
                    bool isLengthNotZero = messageHeader.Length > 0;
                    // The sum is computed as long so a huge declared length cannot overflow it.
                    // Example: at index 0 with a 100-byte body, 117 bytes are needed; with only
                    // 110 bytes present the loop stops and nextIndex stays 0.
                    bool isMessageComplete = (long)currentIndex + CompleteHeaderLength + messageHeader.Length <= bytes.Length;
                    if (isLengthNotZero == false || isMessageComplete == false)
                    {
                        break;
                    }

                    currentIndex += CompleteHeaderLength;
                    using (var ms = new MemoryStream(bytes, currentIndex, messageHeader.Length))
                    {
                        try
                        {
                            // A null serializer means this type id is not known here.
                            var serializer = XmlMessageSerializers.Get(messageHeader);
                            if (serializer != null)
                            {
                                var message = (TMessage)serializer.Deserialize(ms);
                                messages.Add(message);
                            }
                            else
                            {
                                // We don't know how to deserialize this kind of messages, so we don't try and we simply rebuild the string encapsulated inside the message. 
                                var message = new UnknownMessage { Data = new byte[CompleteHeaderLength + messageHeader.Length] };
                                // The whole frame, header included, is copied into the
                                // UnknownMessage so it can be passed on unchanged.
                                Array.Copy(bytes, currentIndex - CompleteHeaderLength, message.Data, 0, CompleteHeaderLength + messageHeader.Length);
                                messages.Add((TMessage)(object)message);
                            }
                        }
                        catch (Exception exception)
                        {
                            // A body that fails to deserialize is logged as UTF-8 text and
                            // dropped; currentIndex still moves past it below.
                            var innerData = Encoding.UTF8.GetString(bytes, currentIndex, messageHeader.Length);
                            Logger.Instance.WriteInfo(string.Format("Error while reading data: {0}{1}{2}", exception.Message, System.Environment.NewLine, innerData));
                        }
                    }

                    // Moves to the next frame whether the body was decoded, wrapped or dropped.
                    currentIndex += messageHeader.Length;
                }
                catch (InvalidDataException)
                {
                    // Reached when ExtractHeaderInfo finds no marker at currentIndex; the whole
                    // buffer is logged, then the code scans for the next marker.
                    var data = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                    var logMessage = string.Format("[{0}] - Error while extracting header of data: {1}.", DateTime.Now.ToLongTimeString(), data);
                    Logger.Instance.WriteError(logMessage);
                    TryReachEnvelopHeader(ref currentIndex, bytes);
                }
            }

            // Bytes from nextIndex onward were not consumed: either an incomplete frame or what
            // remains after a failed search.
            nextIndex = currentIndex;
            return messages;
        }

        public static bool IsSerializerVersionMessage(byte[] messageBytes, out Int32 version)
        {
            version = VersionDetectorMessageType;
            // A version frame is exactly 18 bytes, 17 of header plus the detector body; only the
            // body bytes are checked, not the type field.
            if (messageBytes == null || messageBytes.Length != CompleteHeaderLength + VersionDetectorBytes.Length)
            {
                return false;
            }

            for (int i = 0; i < VersionDetectorBytes.Length; i++)
            {
                if (messageBytes[CompleteHeaderLength + i] != VersionDetectorBytes[i])
                {
                    return false;
                }
            }

            // Reads the version from the header; if the marker is missing, this throws
            // InvalidDataException instead of returning false.
            MessageHeader header = ExtractHeaderInfo(0, messageBytes);
            version = header.SerializerVersion;

            return true;
        }

        public static bool SupportPing(Int32 version)
        {
            return version > 1;
        }

        #endregion

        internal static MessageSerializer<TMessage> BuildVersionDiscoveryMessage()
        {
            return new MessageSerializer<TMessage>();
        }

        #region "Private static methods"

        /// <summary>
        /// Tries to jump to the next envelop header.
        /// </summary>
        /// <param name="currentIndex">Index of the current.</param>
        /// <param name="bytes">The bytes.</param>
        private static void TryReachEnvelopHeader(ref int currentIndex, byte[] bytes)
        {
            int envelopHeaderLength = Encoding.UTF8.GetBytes(EnvelopHeader).Length;

            bool hasHeaderBeenFound = false;
            long newIndex = -1;
            // The view starts at currentIndex and stops one byte short of the end of the buffer.
            using (var ms = new MemoryStream(bytes, currentIndex, bytes.Length - currentIndex - 1))
            {
                var currentBytes = new Byte[envelopHeaderLength];
                while (hasHeaderBeenFound == false)
                {
                    // Offsets are tried one by one from 0, which is currentIndex itself; at each
                    // offset 5 bytes are read and compared with the marker as UTF-8 text.
                    ms.Position = ++newIndex;
                    if (ms.Position >= ms.Length)
                    {
                        break;
                    }
                    ms.Read(currentBytes, 0, envelopHeaderLength);

                    var envelopHeader = Encoding.UTF8.GetString(currentBytes);
                    hasHeaderBeenFound = string.Equals(envelopHeader, EnvelopHeader, StringComparison.InvariantCulture);
                }
            }

            // On success currentIndex points at the found marker. If no marker is found, newIndex
            // ends at the view length, which puts currentIndex on the last byte of the buffer, and
            // the next IsHeaderComplete check ends the parse.
            currentIndex += (int)newIndex;
            if (hasHeaderBeenFound)
            {
                var logMessage = string.Format(
                    "[{0}] - Header successfully located at position: {1}.",
                    DateTime.Now.ToLongTimeString(),
                    currentIndex);
                Logger.Instance.WriteWarning(logMessage);
            }
            else
            {
                var logMessage = string.Format("[{0}] - Header successfully has not been found.", DateTime.Now.ToLongTimeString());
                Logger.Instance.WriteError(logMessage);
            }
        }

        private static MessageHeader ExtractHeaderInfo(int currentIndex, byte[] bytes)
        {
            var messageHeader = new MessageHeader();

            var envelohHeaderLength = Encoding.UTF8.GetBytes(EnvelopHeader).Length;
            var serializerVersionLength = BitConverter.GetBytes(Int32.MinValue).Length;
            var typeLength = BitConverter.GetBytes(Int32.MinValue).Length;
            var messageLengthLength = BitConverter.GetBytes(Int32.MinValue).Length;
            // The view covers exactly the 17 header bytes, so the caller must first make sure they
            // exist, as IsHeaderComplete does.
            using (var ms = new MemoryStream(bytes, currentIndex, envelohHeaderLength + serializerVersionLength + typeLength + messageLengthLength))
            {
                Byte[] currentBytes = new Byte[envelohHeaderLength];
                ms.Position = 0;
                ms.Read(currentBytes, 0, envelohHeaderLength);
                string envelopHeader = Encoding.UTF8.GetString(currentBytes);

                // A wrong marker is reported as an exception, which Deserialize catches before
                // resynchronizing.
                if (envelopHeader != EnvelopHeader)
                {
                    throw new InvalidDataException("Message Header is corrupted: " + envelopHeader);
                }

                Byte[] serializerVersionArray = new Byte[serializerVersionLength];
                // The three fields sit at fixed offsets 5, 9 and 13 after the 5-byte marker, and
                // each is decoded in the machine's byte order, the same order BuildMessageBytes
                // writes.
                ms.Position = envelohHeaderLength;
                ms.Read(serializerVersionArray, 0, typeLength);
                messageHeader.SerializerVersion = BitConverter.ToInt32(serializerVersionArray, 0);

                Byte[] typeArray = new Byte[typeLength];
                ms.Position = envelohHeaderLength + serializerVersionLength;
                ms.Read(typeArray, 0, typeLength);
                messageHeader.Type = BitConverter.ToInt32(typeArray, 0);

                Byte[] lengthArray = new Byte[messageLengthLength];
                ms.Position = envelohHeaderLength + serializerVersionLength + typeLength;
                ms.Read(lengthArray, 0, messageLengthLength);
                messageHeader.Length = BitConverter.ToInt32(lengthArray, 0);
            }

            return messageHeader;
        }

        private static bool IsHeaderComplete(int currentIndex, byte[] bytes)
        {
            return bytes.Length > currentIndex + CompleteHeaderLength;
        }

        #endregion

        #region "Private instance methods"

        /// <summary>
        /// Lays out the marker, version, type and body length, then the body. Example: a 100-byte
        /// body gives a 117-byte array, with the length field 100 at offsets 13 to 16 and the body
        /// starting at offset 17.
        /// </summary>
        private void BuildMessageBytes(byte[] messageBytes, int messageType, int serializerVersion)
        {
            var byteEnvelopHeader = Encoding.UTF8.GetBytes(EnvelopHeader);
            var byteMessage = messageBytes;
            // The length field holds only the body size; Deserialize adds the header size itself.
            var byteLength = BitConverter.GetBytes(byteMessage.Length);
            var byteSerializerVersion = BitConverter.GetBytes(serializerVersion);
            var byteType = BitConverter.GetBytes(messageType);

            int index = 0;
            Bytes = new Byte[CompleteHeaderLength + byteMessage.Length];
            byteEnvelopHeader.CopyTo(Bytes, index);
            index += byteEnvelopHeader.Length;

            byteSerializerVersion.CopyTo(Bytes, index);
            index += byteSerializerVersion.Length;

            byteType.CopyTo(Bytes, index);
            index += byteType.Length;

            byteLength.CopyTo(Bytes, index);
            index += byteLength.Length;

            byteMessage.CopyTo(Bytes, index);
        }

        #endregion
    }
}
