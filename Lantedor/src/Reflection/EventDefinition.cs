/*
 * Describes an event by its declaring type and its name so it can be serialized and later turned
 * back into an EventInfo. Both parts are data members. The EventInfo is kept in non-serialized
 * fields and is looked up on the declaring type, converted from its TypeDefinition, the first time
 * the definition is explicitly cast back, unless it was supplied at construction. Equality, hashing and the == and != operators all
 * compare the declaring type and the name.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;

using Lantedor.Serialization;

namespace Lantedor.Reflection
{
    /// <summary>
    /// Used to store information about an <see cref="EventInfo"/> object. This can be serialized across AppDomain and Process boundaries.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EventDefinition : IEquatable<EventDefinition>
    {
        [NonSerialized]
        private EventInfo m_cachedEventInfo;

        /// <summary>
        /// Marks that the lookup has run, so a missing event is searched for only once and then
        /// reported on each access.
        /// </summary>
        [NonSerialized]
        private bool m_isCachedTypePresent;

        [DataMember]
        public TypeDefinition DeclaringType { get; private set; }

        [DataMember]
        public string Name { get; private set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventInfo CachedEventInfo
        {
            get
            {
                // Using bool because of nullability possibility [TFS#82594]
                if (!m_isCachedTypePresent)
                {
                    // Relies on TypeDefinition's explicit conversion to Type. GetEvent(string)
                    // finds only public events, whether static or instance.
                    Type declaringType = (Type)DeclaringType;
                    m_cachedEventInfo = declaringType.GetEvent(Name);
                    m_isCachedTypePresent = true;
                }
                if (m_cachedEventInfo == null)
                {
                    // An event not found by the lookup throws here on every access rather than
                    // yielding null.
                    throw new InvalidOperationException(string.Format("Unable to load event '{0}'", Name));
                }
                return m_cachedEventInfo;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventDefinition"/> class.
        /// </summary>
        public EventDefinition(TypeDefinition declaringType, string name)
        {
            DeclaringType = declaringType;
            Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventDefinition"/> class.
        /// </summary>
        /// <param name="eventInfo">The <see cref="EventInfo"/> object to convert.</param>
        private EventDefinition(EventInfo eventInfo)
            : this(eventInfo.DeclaringType, eventInfo.Name)
        {
            m_cachedEventInfo = eventInfo;
            m_isCachedTypePresent = true;
        }

        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        /// <param name="sc">The deserialization constructor marker.</param>
        public EventDefinition(SerializationConstructor sc)
        {
            // Nothing to do.
        }

        #region Implicit and Explicit Conversions

        /// <summary>
        /// Defines an implicit conversion of <see cref="EventInfo" /> to <see cref="EventDefinition" />.
        /// </summary>
        /// <param name = "eventInfo">The <see cref="EventInfo"/> to convert.</param>
        public static implicit operator EventDefinition(EventInfo eventInfo)
        {
            // A null EventInfo maps to a null definition rather than throwing.
            if (eventInfo == null)
            {
                return null;
            }

            return new EventDefinition(eventInfo);
        }

        /// <summary>
        /// Defines an explicit conversion of a <see cref="EventDefinition" /> to a <see cref="EventInfo" />.
        /// This operator may return null, depending if the type is available.
        /// </summary>
        /// <param name="eventDef">The <see cref="EventDefinition"/> to convert.</param>
        /// <returns>Returns the reflected <see cref="EventInfo"/> or null if it could not be found.</returns>
        /// <remarks>The returned eventInfo object may be null.</remarks>
        public static explicit operator EventInfo(EventDefinition eventDef)
        {
            if (eventDef == null)
            {
                return null;
            }
            // For a non-null definition this never returns null: it returns the event or throws
            // InvalidOperationException.
            return eventDef.CachedEventInfo;
        }
        #endregion

        #region Base override methods

        public override string ToString()
        {
            return Name;
        }
        #endregion

        #region Interface Implementations

        public bool Equals(EventDefinition other)
        {
            // other == null goes through the overloaded operator, which uses object.Equals and
            // returns false for a null side before calling back into this method, so there is no
            // recursion.
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Declaring types are compared through TypeDefinition's own equality, and names with
            // ordinal string equality.
            return Equals(other.DeclaringType, DeclaringType) && Equals(other.Name, Name);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact type match means an instance of a derived class is never equal to an
            // EventDefinition.
            if (obj.GetType() != typeof(EventDefinition))
            {
                return false;
            }
            return Equals((EventDefinition)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiplication wrap on overflow. With a type hash of 3 and a
                // name hash of 5, the result is 3 * 397 ^ 5 = 1191 ^ 5 = 1186.
                return (DeclaringType.GetHashCode() * 397) ^ Name.GetHashCode();
            }
        }
        #endregion

        #region Static methods

        public static bool operator ==(EventDefinition left, EventDefinition right)
        {
            // The static object.Equals returns true for two nulls and false for one null;
            // otherwise it calls Equals on left.
            return Equals(left, right);
        }

        public static bool operator !=(EventDefinition left, EventDefinition right)
        {
            return !Equals(left, right);
        }
        #endregion
    }
}
