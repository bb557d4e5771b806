using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.Utils;

namespace Lantedor
{
    /// <summary>
    /// Structure whose sole purpose is to make an indirect mapping with a guid.
    /// This is done so GUIDs can be defined as a readonly static variable.
    /// Any checks that performed on this mapped GUID will actually be done on
    /// the mapped GUID itself. Equals, GetHashCode, CompareTo, etc.
    /// </summary>
    public struct MappedGuid : IEquatable<MappedGuid>
    {
        private static ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
        private static List<GuidData> s_guids = new List<GuidData>();
        private static Dictionary<GuidData, MappedGuid> s_guidMap = new Dictionary<GuidData, MappedGuid>();

        private int m_index;

        static MappedGuid()
        {
            GetMappedGuid(GuidData.Empty);
        }

        /// <summary>
        /// Gets a mapped Guid that represents the provided <see cref="Guid"/>
        /// </summary>
        /// <param name="guid">The guid to get a mapped guid for.</param>
        /// <returns>The mapped guid to use for equality with other mapped guids.</returns>
        public static MappedGuid GetMappedGuid(Guid guid)
        {
            return GetMappedGuid((GuidData)guid);
        }

        /// <summary>
        /// Gets a mapped Guid that represents the provided <see cref="GuidData"/>
        /// </summary>
        /// <param name="guid">The guid to get a mapped guid for.</param>
        /// <returns>The mapped guid to use for equality with other mapped guids.</returns>
        public static MappedGuid GetMappedGuid(GuidData guid)
        {
            m_lock.EnterReadLock();
            try
            {
                MappedGuid mappedGuid;
                if (s_guidMap.TryGetValue(guid, out mappedGuid))
                {
                    return mappedGuid;
                }
            }
            finally
            {
                m_lock.ExitReadLock();
            }
            m_lock.EnterWriteLock();
            try
            {
                MappedGuid mappedGuid;
                if (!s_guidMap.TryGetValue(guid, out mappedGuid))
                {
                    mappedGuid = new MappedGuid(s_guids.Count);
                    s_guids.Add(guid);
                    s_guidMap.Add(guid, mappedGuid);
                }
                return mappedGuid;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Gets the <see cref="GuidData"/> for the specified mapped guid.
        /// </summary>
        /// <param name="index">The mapped guid index to get.</param>
        /// <returns>The <see cref="GuidData"/> that represents the mapped guid.</returns>
        private static GuidData GetGuid(int index)
        {
            if (index < 0 || index >= s_guids.Count)
                throw new ArgumentOutOfRangeException(nameof(index));

            m_lock.EnterReadLock();
            try
            {
                return s_guids[index];
            }
            finally
            {
                m_lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MappedGuid"/> structure.
        /// </summary>
        /// <param name="index">The index to get the mapped GUID for.</param>
        public MappedGuid(int index)
        {
            if (index < 0)
                throw new ArgumentException("Value cannot be lower than zero.");
            m_index = index;
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        public bool Equals(MappedGuid other)
        {
            return m_index == other.m_index;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is MappedGuid && Equals((MappedGuid)obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        public override int GetHashCode()
        {
            return m_index;
        }

        /// <summary>
        /// Compares two <see cref="MappedGuid"/> for equality
        /// </summary>
        public static bool operator ==(MappedGuid left, MappedGuid right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Compares two <see cref="MappedGuid"/> for inequality
        /// </summary>
        public static bool operator !=(MappedGuid left, MappedGuid right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="MappedGuid"/> to <see cref="Guid"/>.
        /// </summary>
        public static implicit operator Guid(MappedGuid value)
        {
            return GetGuid(value.m_index);
        }
    }
}
