/*
 * Declares internal delegates for reading one value from a reader and for writing one value to a
 * writer.
 */
using System;
using System.Xml.Serialization;

namespace Lantedor.Serialization.Core.Serializers
{
    internal delegate object RawDeserializer(SerializerBinaryReader reader);

    internal delegate void RawSerializer(SerializerBinaryWriter writer, Object value);
}
