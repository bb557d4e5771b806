/*
 * Loads X509 certificates from a file, an assembly's embedded resource or a certificate store. The
 * file and resource loaders read the whole stream into a byte array and use the password
 * constructor only when a password is given; the store lookups return the first certificate whose
 * subject contains the given text, ignoring case. The Try variants wrap the file and resource
 * loaders and turn any exception into null.
 */
namespace QualaZo.Tools.Cuistot.Common.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using Logging;

    public static class CertificateHelper
    {
        #region Public Methods

        /// <summary>
        /// FileMode.Open makes a missing file throw rather than create one; a wrong password or
        /// unreadable data throws from the X509Certificate2 constructor.
        /// </summary>
        public static X509Certificate2 GetCertificateFromFile(string path, string password = null)
        {
            using (Stream stream = new FileStream(path, FileMode.Open))
            {
                var certificateBytes = new byte[stream.Length];
                stream.Read(certificateBytes, 0, certificateBytes.Length);

                return password != null
                    ? new X509Certificate2(certificateBytes, password)
                    : new X509Certificate2(certificateBytes);
            }
        }

        /// <summary>
        ///     Retrieves a certificate from the computer's certificates.
        /// </summary>
        /// <param name="certSubject">The certificate's subject.</param>
        /// <param name="storeName">The certificate's store name.</param>
        /// <param name="storeLocation">The certificate store's location.</param>
        /// <param name="log">A logger instance.</param>
        /// <returns>The certificate. Throws if it is not found.</returns>
        public static X509Certificate2 GetCertificateFromStore(string certSubject, string storeName, string storeLocation, ILog log)
        {
            // Context attached to each trace entry so the searched subject and store show in the
            // logs.
            var context = new Dictionary<string, object>
            {
                ["CertSubject"] = certSubject,
                ["StoreName"] = storeName,
                ["StoreLocation"] = storeLocation
            };

            // A null store name parses "My"; a name that is not a StoreName member, such as "Foo",
            // also falls back to My.
            if (!Enum.TryParse(storeName ?? $"{StoreName.My}", out StoreName storeNameValue))
            {
                storeNameValue = StoreName.My;
            }

            // The store location follows the same rule, defaulting to LocalMachine.
            if (!Enum.TryParse(storeLocation ?? $"{System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine}", out StoreLocation storeLocationValue))
            {
                storeLocationValue = System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
            }

            using (var store = new X509Store(storeNameValue, storeLocationValue))
            {
                store.Open(OpenFlags.ReadOnly);

                // log is used without a null check, so a logger is required.
                log.Trace($"Found {store.Certificates.Count} certificate(s) in the store.", context);
                foreach (var cert in store.Certificates)
                {
                    // Case-insensitive substring match: certSubject "myservice" matches subject
                    // "CN=MyService, O=Test"; the first match in store order wins.
                    if (cert.Subject.ToLowerInvariant().Contains(certSubject.ToLowerInvariant()))
                    {
                        log.Trace("Certificate was found.", context);
                        return cert;
                    }
                }
            }

            // Reached only after every certificate in the store was checked without a match.
            throw new Exception($"Could not find a certificate with the subject {certSubject} in computer store.");
        }

        public static X509Certificate2 GetCertificateFromResources(Assembly assembly, string resourceName, string password = null)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            if (string.IsNullOrWhiteSpace(resourceName))
            {
                throw new ArgumentNullException(nameof(resourceName));
            }

            using (Stream certStream = assembly.GetManifestResourceStream(resourceName))
            {
                // A missing resource returns null, while the bad arguments above throw
                // ArgumentNullException.
                if (certStream == null)
                {
                    return null;
                }
                var certificateBytes = new byte[certStream.Length];
                certStream.Read(certificateBytes, 0, certificateBytes.Length);

                return password != null
                    ? new X509Certificate2(certificateBytes, password)
                    : new X509Certificate2(certificateBytes);
            }
        }

        /// <summary>
        /// Unlike the four-argument overload, this one searches the CurrentUser My store and logs
        /// nothing.
        /// </summary>
        public static X509Certificate2 GetCertificateFromStore(string certSubject)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);

                foreach (var cert in store.Certificates)
                {
                    if (cert.Subject.ToLowerInvariant().Contains(certSubject.ToLowerInvariant()))
                    {
                        return cert;
                    }
                }
            }

            throw new Exception($"Could not find a certificate with the subject {certSubject} in computer store.");
        }

        public static X509Certificate2 TryGetCertificateFromFile(string path, string password = null)
        {
            // Any failure, from a missing file to a wrong password, yields null instead of an
            // exception.
            try
            {
                return GetCertificateFromFile(path, password);
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static X509Certificate2 TryGetCertificateFromResources(Assembly assembly, string resourceName, string password = null)
        {
            // Here null covers both a missing resource and the argument errors, since
            // ArgumentNullException is caught too.
            try
            {
                return GetCertificateFromResources(assembly, resourceName, password);
            }
            catch (Exception)
            {
            }

            return null;
        }

        #endregion Public Methods
    }
}
