/*
 * Wraps a single Orientation value in a serializable message with value semantics: equality,
 * hashing and text all come from CameraOrientation alone, so two instances holding the same
 * orientation compare equal and hash alike.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [XmlRoot]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "CameraOrientationAssociation")]
    public class CameraOrientationAssociation
    {
        [DataMember]
        [XmlElement]
        public Orientation CameraOrientation { get; set; }


        public CameraOrientationAssociation()
        {
        }

        public CameraOrientationAssociation(Orientation orientation)
        {
            CameraOrientation = orientation;
        }

        public static bool operator !=(CameraOrientationAssociation l, CameraOrientationAssociation r)
        {
            return !(l == r);
        }

        public static bool operator ==(CameraOrientationAssociation l, CameraOrientationAssociation r)
        {
            // Casting to object keeps these null checks from calling this operator again.
            if ((object)l == null && (object)r == null)
                return true;
            if ((object)l == null)
                return false;
            return l.Equals(r);
        }

        public object Clone()
        {
            return new CameraOrientationAssociation { CameraOrientation = CameraOrientation };
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var other = obj as CameraOrientationAssociation;
            // An object of another type becomes null here, and operator == treats two nulls as
            // equal without calling Equals, so it returns false.
            if (other == (CameraOrientationAssociation)null)
                return false;
            return CameraOrientation == other.CameraOrientation;
        }

        public override int GetHashCode()
        {
            // Hashes the same single field that Equals compares, so equal instances share a hash.
            return CameraOrientation.GetHashCode();
        }

        public override string ToString()
        {
            return CameraOrientation.ToString();
        }
    }
}
