/*
 * Holds an array of camera orientation associations that both the XML and data-contract
 * serializers can handle. The array can be deep-copied, compared as an unordered collection,
 * hashed independent of order and printed as a sorted list. Every member treats a null array as
 * its own case: the clone stays null, the hash is zero and the text is empty.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// Represents a set of camera orientation associations.
    /// </summary>
    [Serializable]
    [XmlRoot]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "CameraOrientationAssociations")]
    public sealed class CameraOrientationAssociations : ICloneable
    {
        /// <summary>
        /// Gets or sets the camera orientation associations.
        /// </summary>
        [XmlArray]
        [DataMember]
        public CameraOrientationAssociation[] CameraOrientations { get; set; }

        /// <summary>
        /// Clones this <see cref="CameraOrientationAssociations"/>.
        /// </summary>
        public object Clone()
        {
            // Each element is cloned, so changes to the copy's items do not affect this instance.
            var clone = new CameraOrientationAssociations();
            if (CameraOrientations != null)
            {
                clone.CameraOrientations = new CameraOrientationAssociation[CameraOrientations.Length];
                for (int i = 0; i < CameraOrientations.Length; i++)
                {
                    clone.CameraOrientations[i] = (CameraOrientationAssociation)CameraOrientations[i].Clone();
                }
            }
            return clone;
        }

        /// <summary>
        /// Checks whether another object equals this one.
        /// </summary>
        /// <param name="obj">The candidate to check.</param>
        public override bool Equals(object obj)
        {
            var associations = obj as CameraOrientationAssociations;
            if (associations == null)
                return false;

            // The same reference, including both arrays being null, counts as equal.
            if (CameraOrientations == associations.CameraOrientations)
                return true;

            // A null array never equals a non-null one, not even an empty one.
            if (CameraOrientations == null || associations.CameraOrientations == null)
                return false;

            // The lengths must match before the elements are compared.
            if (CameraOrientations.Length != associations.CameraOrientations.Length)
                return false;

            // Occurrence counts use each element's Equals and ignore order, so a collection holding A
            // then B equals one holding B then A.
            foreach (var item in associations.CameraOrientations)
            {
                if (CameraOrientations.Count(o => object.Equals(o, item)) != associations.CameraOrientations.Count(o => object.Equals(o, item)))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            int hash = 0;
            if (CameraOrientations == null)
                return hash;

            foreach (var item in CameraOrientations)
            {
                // XOR does not depend on order, which keeps the hash consistent with the
                // order-insensitive Equals.
                hash ^= item.GetHashCode();
            }

            return hash;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            if (CameraOrientations == null)
                return builder.ToString();

            bool first = true;
            // The orientations are sorted by their text, so the output does not depend on array
            // order. Items that print as B and A come out as "A, B".
            foreach (var item in CameraOrientations.Select(o => o.CameraOrientation.ToString()).OrderBy(o => o.ToString()))
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    builder.Append(", ");
                }

                builder.Append(item);
            }

            return builder.ToString();
        }
    }
}
