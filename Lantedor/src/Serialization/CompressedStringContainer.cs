using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Lantedor.IO;
using Lantedor.Serialization;
using Lantedor.Serialization.Core;
using Lantedor.Serialization.Core.Serializers;
using Lantedor.Utils;

namespace Lantedor.Serialization
{
    /// <summary>
    /// Container used to store string as a cheaper source buffer.
    /// </summary>
    [DebuggerDisplay("{" + nameof(Value) + ",nq}")]
    [SqlTypeFactory(typeof(SqlFactory))]
    public struct CompressedStringContainer : IEquatable<string>, IEquatable<CompressedStringContainer>
    {
        /// <summary>
        /// Checks whether the given value is null or empty.
        /// </summary>
        public static bool IsValueNullOrEmpty(CompressedStringContainer str)
        {
            return str.IsNullOrEmpty;
        }
        #region Implementation
        private static readonly Encoding s_utf8Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        
        private static readonly StringContainer s_null = new StringContainer();
        private static readonly StringContainer s_empty = new StringContainer { Value = "" };

        /// <summary>
        /// Underlying container. 
        /// </summary>
        private readonly StringContainer m_rawContainer;

        class StringContainer
        {
            #region Fields

            public string Value;
            public byte[] DeflatedValue;

            #endregion
        }
        /// <summary>
        /// Because we want to avoid a null reference exception, getters fall back
        /// to 's_null' when m_rawContainer is null
        /// </summary>
        private StringContainer Container => m_rawContainer ?? s_null;
        #endregion

        #region Properties
        /// <summary>
        /// This property can be used as a replacement for String.IsNullOrEmpty.
        /// </summary>
        public bool IsNullOrEmpty => IsNull || IsEmpty;

        /// <summary>
        /// Check if the value striclty matches null.
        /// </summary>
        public bool IsNull => Container.Value == null && Container.DeflatedValue == null;

        /// <summary>
        /// The value is empty if it's actually not null but would have a length of 0.
        /// </summary>
        public bool IsEmpty
        {
            get { return !IsNull && (Container.Value?.Length ?? Container.DeflatedValue?.Length) == 0; }
        }

        /// <summary>
        /// Get the value with this property.
        /// This property is lazy loaded.
        /// It will first check if a cached version is available.
        /// </summary>
        public string Value => Inflate();

        /// <summary>
        /// Base64 compressed bytes of this value.
        /// Returns NULL only if this value is null.
        /// </summary>
        public byte[] DeflatedValue => Deflate();

        /// <summary>
        /// Returns the length of the base64 deflated bytes.
        /// Throws an exception InvalidOperationException if this value is null.
        /// </summary>
        public int DeflatedLength
        {
            get
            {
                if (IsNull)
                {
                    throw new InvalidOperationException("This value is null");
                }

                return DeflatedValue.Length;
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Regular string constructor.
        /// </summary>
        public CompressedStringContainer(string val)
        {
            if (val == null)
            {
                m_rawContainer = s_null;
                return;
            }

            if (val.Length == 0)
            {
                m_rawContainer = s_empty;
                return;
            }

            m_rawContainer = new StringContainer
            {
                Value = val,
            };
        }

        /// <summary>
        /// Construct a new value given the base64 deflated value.
        /// </summary>
        public CompressedStringContainer(byte[] compressed)
        {
            if (compressed == null)
            {
                m_rawContainer = s_null;
                return;
            }

            if (compressed.Length == 0)
            {
                m_rawContainer = s_empty;
                return;
            }

            m_rawContainer = new StringContainer
            {
                DeflatedValue = compressed,
            };
        }

        /// <summary>
        /// Implicit conversion from string to this container.
        /// </summary>
        public static implicit operator CompressedStringContainer(string val)
        {
            return new CompressedStringContainer(val);
        }

        /// <summary>
        /// Does the conversion from this type to string.
        /// </summary>
        public static explicit operator string(CompressedStringContainer val)
        {
            return val.Value;
        }
        #endregion

        #region Inflate/Deflate
        private string Inflate()
        {
            return Container.Value ?? (Container.Value = Inflate(Container.DeflatedValue));
        }

        public static string Inflate(byte[] compressed)
        {
            if (compressed == null)
            {
                return null;
            }
            
            if (compressed.Length == 0)
            {
                return "";
            }

            using (var compressedMemoryStream = new MemoryStream(compressed))
            using (var base64Stream = new CryptoStream(
                compressedMemoryStream,
                new FromBase64Transform(),
                CryptoStreamMode.Read))
            using (var deflater = new DeflateStream(base64Stream, CompressionMode.Decompress))
            using (var reader = new StreamReader(deflater, s_utf8Encoding))
            {
                return reader.ReadToEnd();
            }
        }

        private byte[] Deflate()
        {
            return Container.DeflatedValue ?? Deflate(Container.Value);
        }

        public static byte[] Deflate(string val)
        {
            if (val == null)
            {
                return null;
            }

            if (val == "")
            {
                return EmptyArray.Empty<byte>();
            }

            using (var deflatedMemoryStream = new MemoryStream())
            using (var base64Stream = new CryptoStream(
                deflatedMemoryStream,
                new ToBase64Transform(),
                CryptoStreamMode.Write))
            using (var deflater = new DeflateStream(base64Stream, CompressionLevel.Fastest, leaveOpen: true))
            using (var writer = new StreamWriter(deflater, s_utf8Encoding))
            {
                writer.Write(val);

                // Force a deferred call to Flush, which will forward to the Base64CryptoStream
                writer.Dispose();

                base64Stream.FlushFinalBlock();

                return deflatedMemoryStream.ToArray();
            }
        }
        #endregion

        #region Equality Members
        public bool Equals(string other)
        {
            if (IsNull && other == null)
            {
                return true;
            }

            if (IsEmpty && other == "")
            {
                return true;
            }
            
            return Value == other;
        }

        public bool Equals(CompressedStringContainer other)
        {
            if(IsNull != other.IsNull)
            {
                // If one of them is null, it cannot be equal to something else already materialized
                return false;
            }

            if (IsNull && other.IsNull)
            {
                // If both are null, it's equal.
                return true;
            }

            // We know that both are materialized
            // Try first if we have two materialized string instances

            if(
                Container.Value != null &&
                other.Container.Value != null)
            {
                return Container.Value == other.Container.Value;
            }

            // We don't have two instances, try to match the compressed values

            if(
                Container.DeflatedValue != null &&
                other.Container.DeflatedValue != null)
            {
                if (Utilities.IsBufferEquals(Container.DeflatedValue, other.Container.DeflatedValue))
                {
                    return true;
                }
            }

            // Both instances are materialized or we have no available values. Just forward.
            return Value == other.Value;
        }

        public static bool operator ==(CompressedStringContainer a, CompressedStringContainer b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(CompressedStringContainer a, CompressedStringContainer b)
        {
            return !a.Equals(b);
        }

        public static bool operator ==(CompressedStringContainer a, string b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(CompressedStringContainer a, string b)
        {
            return !a.Equals(b);
        }

        public static bool operator ==(string a, CompressedStringContainer b)
        {
            return b.Equals(a);
        }

        public static bool operator !=(string a, CompressedStringContainer b)
        {
            return !b.Equals(a);
        }

        public override bool Equals(object obj)
        {
            return obj is CompressedStringContainer other && other.Equals(this);
        }

        public override int GetHashCode()
        {
            return Value?.GetHashCode() ?? -1;
        }

        public override string ToString()
        {
            return Value;
        }
        #endregion

        #region Utility Mothods

        public void WriteDeflatedToStream(Stream destination)
        {
            ThrowIfNull();

            destination.Write(DeflatedValue, 0, DeflatedValue.Length);
        }

        public void WriteDeflatedBase64(TextWriter destination)
        {
            ThrowIfNull();

            destination.Write(Convert.ToBase64String(DeflatedValue));
        }

        public void WriteDeflatedUtf8Base64(Stream destination)
        {
            ThrowIfNull();

            // AutoFlush makes sure the content is properly sent out to the destination stream
            WriteDeflatedBase64(new StreamWriter(destination, encoding: s_utf8Encoding) { AutoFlush = true });
        }

        public void WriteString(TextWriter destination)
        {
            ThrowIfNull();

            destination.Write(Value);
        }

        public void WriteUtf8String(Stream destination)
        {
            ThrowIfNull();

            // AutoFlush makes sure the content is properly sent out to the destination stream
            WriteString(new StreamWriter(destination, encoding: s_utf8Encoding) { AutoFlush = true });
        }

        public static CompressedStringContainer CreateFromDeflatedStreamBytes(Stream stream, int len)
        {
            const int chunkSize = 81920;

            if (len <= chunkSize)
            {
                var value = new byte[len];
                stream.ReadBlock(value, 0, len);

                return new CompressedStringContainer(value);
            }

            // Read large payloads in chunks so memory grows with the data actually present
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[chunkSize];
                int remaining = len;
                while (remaining > 0)
                {
                    int count = Math.Min(remaining, chunkSize);
                    stream.ReadBlock(chunk, 0, count);
                    buffer.Write(chunk, 0, count);
                    remaining -= count;
                }

                return new CompressedStringContainer(buffer.ToArray());
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ThrowIfNull()
        {
            if (IsNull)
            {
                throw new InvalidOperationException("This is invalid on null values");
            }
        }
        #endregion

        #region Null and SqlTypeFactory implementation

        public static CompressedStringContainer Null { get; } = new CompressedStringContainer((string)null);

        public struct SqlFactory :
            ISqlReaderFactory<CompressedStringContainer>, ISqlReaderFactory
        {
            public CompressedStringContainer FromPrimitiveObject(object o)
            {
                if (Convert.IsDBNull(o))
                {
                    return CompressedStringContainer.Null;
                }

                if (o is string stringValue)
                {
                    return new CompressedStringContainer(stringValue);
                }

                return new CompressedStringContainer((byte[])o);
            }

            object ISqlReaderFactory.FromPrimitiveObject(object o)
            {
                return FromPrimitiveObject(o);
            }
        }
        #endregion
    }

    /// <summary>
    /// A serializable wrapper for CompressedString
    /// </summary>
    [DataContract]
    public class SerializableCompressedString
    {
        private class BinarySerializer : DataSerializer
        {
            public BinarySerializer()
                : base(typeof(SerializableCompressedString))
            {
            }

            protected override void SerializeData(SerializerContext context, object value)
            {
                var str = (SerializableCompressedString)value;

                context.Writer.WriteEncoded((uint)str.Data.DeflatedLength);
                context.Writer.Flush();

                str.Data.WriteDeflatedToStream(context.Stream);
            }

            protected override object DeserializeData(DeserializerContext context)
            {
                int len = checked((int)context.Reader.ReadEncodedUInt32());
                return Create(CompressedStringContainer.CreateFromDeflatedStreamBytes(context.Stream, len));
            }
        }

        public static readonly DataSerializer Serializer = new BinarySerializer();

        /// <summary>
        /// The compressed contained data.
        /// </summary>
        public CompressedStringContainer Data { get; private set; }

        private SerializableCompressedString(CompressedStringContainer container)
        {
            Data = container;
        }

        public static implicit operator SerializableCompressedString(CompressedStringContainer container)
        {
            return Create(container);
        }

        public static SerializableCompressedString Create(CompressedStringContainer container)
        {
            return container.IsNull ? null : new SerializableCompressedString(container);
        }

        // Serialized form of the data as deflated bytes
        [DataMember]
        private byte[] BackwardSerializationBytes
        {
            get { return Data.DeflatedValue; }
            set { Data = new CompressedStringContainer(value); }
        }
    }
}
