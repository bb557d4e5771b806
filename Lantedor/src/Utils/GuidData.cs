/*
 * A Guid as a key of MappedGuid's tables: converted from a Guid explicitly and back implicitly,
 * hashed with the full-Guid FairGuidComparer hash.
 */
using System;

namespace Lantedor.Utils
{
    public struct GuidData : IEquatable<GuidData>
    {
        public static readonly GuidData Empty = new GuidData(Guid.Empty);

        private readonly Guid m_guid;

        private GuidData(Guid guid)
        {
            m_guid = guid;
        }

        public static explicit operator GuidData(Guid guid)
        {
            return new GuidData(guid);
        }

        public static implicit operator Guid(GuidData data)
        {
            return data.m_guid;
        }

        public bool Equals(GuidData other)
        {
            return m_guid == other.m_guid;
        }

        public override bool Equals(object obj)
        {
            return obj is GuidData && Equals((GuidData)obj);
        }

        public override int GetHashCode()
        {
            return FairGuidComparer.Default.GetHashCode(m_guid);
        }

        public override string ToString()
        {
            return m_guid.ToString();
        }
    }
}
