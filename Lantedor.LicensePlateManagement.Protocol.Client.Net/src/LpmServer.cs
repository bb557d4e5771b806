/*
 * Holds a server identity fixed at construction and gives it value equality; the object override,
 * the hash and both operators all reduce to comparing address and thumbprint.
 */
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using System;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public class LpmServer : IEquatable<LpmServer>
    {
        public LpmServer(Uri uri, string certificateThumbprint)
        {
            Guard.CheckForNullArgument(uri, nameof(uri));
            Guard.CheckForEmptyString(certificateThumbprint, nameof(certificateThumbprint));
            Uri = uri;
            CertificateThumbprint = certificateThumbprint;
        }

        public Uri Uri { get; }

        public string CertificateThumbprint { get; }

        #region Overrides

        public bool Equals(LpmServer other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // The thumbprint comparison is ordinal and case-sensitive, so thumbprints that differ
            // only in letter case make the identities unequal.
            return Equals(Uri, other.Uri) && string.Equals(CertificateThumbprint, other.CertificateThumbprint);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requiring the exact same type means a derived-class instance never equals a base
            // instance, even with matching fields.
            if (obj.GetType() != GetType())
                return false;

            return Equals((LpmServer) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same two fields that equality compares, so equal identities hash
                // alike; unchecked lets the multiply by 397 wrap on overflow instead of throwing.
                return ((Uri != null ? Uri.GetHashCode() : 0)*397) ^ (CertificateThumbprint != null ? CertificateThumbprint.GetHashCode() : 0);
            }
        }

        public static bool operator ==(LpmServer left, LpmServer right)
        {
            // Static object.Equals handles null on either side before calling the instance
            // override.
            return Equals(left, right);
        }

        public static bool operator !=(LpmServer left, LpmServer right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
