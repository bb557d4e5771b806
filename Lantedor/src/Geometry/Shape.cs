/*
 * Shape kinds marked for data-contract serialization; each member serializes by name.
 */
using System.Runtime.Serialization;

namespace Lantedor.Geometry
{
    [DataContract]
    public enum Shape
    {
        [EnumMember]
        Rectangular,
        [EnumMember]
        Circular,
        [EnumMember]
        Elliptical
    };
}
