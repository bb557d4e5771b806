using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Guid = System.Guid;

namespace Lantedor.LicensePlateManagement.PlateReader.Certificate
{
    /// <summary>
    /// Provides more information about the certificate configures on the given port
    /// </summary>
    public static class HttpApi
    {
        /// <summary>
        /// Associates the port with the desired certificate.
        /// </summary>
        /// <param name="x509Certificate2">Certificate to bind.</param>
        /// <param name="port">The target port.</param>
        public static void BindCertificate(X509Certificate2 x509Certificate2, uint port)
        {
            // Only the certificate's hash is passed on; the binding refers to the certificate by
            // that hash and the My store name.
            BindCertificate(x509Certificate2.GetCertHash(), port);
        }

        /// <summary>
        /// Checks if the port has been binded using the given certificate
        /// </summary>
        /// <param name="x509Certificate2">The certificate</param>
        /// <param name="sourcePort">IN: The port to query the certificate</param>
        /// <returns>True is the port has been binded</returns>
        /// <returns>false if the port not binded</returns>
        public static bool IsPortBinded(X509Certificate2 x509Certificate2, uint sourcePort)
        {
            // Only the IPv4 wildcard binding is inspected; a [::] binding for the same port is not
            // consulted.
            byte[] certificateHash = GetCertificateHash("0.0.0.0", sourcePort);
            // Null stands equally for no binding, a failed HttpInitialize, a failed query and a
            // binding with an empty hash.
            if (certificateHash == null)
            {
                return false;
            }

            byte[] sourceCertificateHash = x509Certificate2.GetCertHash();
            // Compares the hashes byte by byte; arrays of different length compare unequal.
            if (sourceCertificateHash.SequenceEqual(certificateHash))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Remove certificates on the given port.
        /// </summary>
        /// <param name="port">The target port.</param>
        public static void UnbindCertificate(uint port)
        {
            //There is a bug in HttpApi 2.0 when you provide the port number to HttpDeleteServiceConfiguration
            //method you won't get an error. However the ssl binding is not removed.
            //to handle this you have to pass IP address and the port number to the HttpDeleteServiceConfiguration
            //method. Like the followings
            //    IP:port              [::]:7477
            //    Certificate Hash     ff5fbe43504895501657316035e75f9b72750a3c 
            //    Application ID       {020feacf-9ead-452d-9518-62faf420c98d}
            //    Certificate Store Name MY
            //    Verify Client Certificate Revocation No
            //    Verify Revocation Using Cached Client Certificate Only    Disabled
            //    Usage Check   Enabled
            //    Revocation Freshness Time 0
            //    URL Retrieval Timeout 0
            //    Ctl Identifier
            //    Ctl Store Name
            //    DS Mapper Usage Disabled
            //    Negotiate Client Certificate      Disabled
            uint returnCode = UnbindCertificate("[::]", port);
            // 0xffffffff passes through like success; any other non-zero code throws before the
            // IPv4 binding is touched.
            if (returnCode != 0 && returnCode != 0xffffffff)
            {
                // The Win32 code becomes the exception's NativeErrorCode, with the matching system
                // message.
                throw new Win32Exception(Convert.ToInt32(returnCode));
            }

            // Removed second; the helper counts a not-found result as success, so a port bound on
            // only one of the two addresses still unbinds without error.
            returnCode = UnbindCertificate("0.0.0.0", port);
            if (returnCode != 0 && returnCode != 0xffffffff)
            {
                throw new Win32Exception(Convert.ToInt32(returnCode));
            }
        }

        /// <summary>
        /// Associates the port with the desired certificate.
        /// </summary>
        /// <param name="certificateHash">Certificate hash</param>
        /// <param name="port">The target port.</param>
        internal static void BindCertificate(byte[] certificateHash, uint port)
        {
            // IPv6 wildcard first: if this fails nothing is bound, and if the IPv4 call then
            // fails, the [::] binding stays in place.
            uint returnCode = BindCertificate("[::]", port, certificateHash, StoreName.My);
            if (returnCode != 0 && returnCode != 0xffffffff)
            {
                throw new Win32Exception(Convert.ToInt32(returnCode));
            }

            returnCode = BindCertificate("0.0.0.0", port, certificateHash, StoreName.My);
            if (returnCode != 0 && returnCode != 0xffffffff)
            {
                throw new Win32Exception(Convert.ToInt32(returnCode));
            }
        }

        /// <summary>
        /// Associates the certificate to the given ip and port.
        /// </summary>
        /// <param name="ipAddress">The IP addresss to Bind</param>
        /// <param name="port">The port to bind</param>
        /// <param name="hash">certificate hash</param>
        /// <param name="storeName">certificate store name</param>
        /// <returns>0 for success, otherwise the error code</returns>
        private static uint BindCertificate(string ipAddress, uint port, byte[] hash, StoreName storeName)
        {
            // Overwritten by HttpInitialize at once; if initialization fails, that code is
            // returned without any configuration call.
            uint returnCode = NoError;
            // Requests version 1.0; the same HTTP_INITIALIZE_CONFIG flag is later passed to
            // HttpTerminate so each initialize is paired.
            var version = new HttpapiVersion(1, 0);
            returnCode = HttpInitialize(version, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (returnCode == NoError)
            {
                HttpServiceConfigSSLSet httpServiceConfigSSLSet = new HttpServiceConfigSSLSet();
                HttpServiceConfigSSLKey httpServiceConfigSSLKey = new HttpServiceConfigSSLKey();
                HttpServiceConfigSSLParam httpServiceConfigSSLParam = new HttpServiceConfigSSLParam();

                IPAddress ip = IPAddress.Parse(ipAddress);
                IPEndPoint ipEndPoint = new IPEndPoint(ip, (int)port);
                var socketAddress = ipEndPoint.Serialize();
                var ipArrayBytes = new byte[socketAddress.Size];
                // Pinned so the memory the native call reads through pIpPort cannot be moved by
                // the garbage collector.
                var ipArrayBytesPinHandle = GCHandle.Alloc(ipArrayBytes, GCHandleType.Pinned);
                // Copied byte by byte because SocketAddress exposes its contents only through Size
                // and its indexer.
                for (int option = 0; option < socketAddress.Size; option++)
                {
                    ipArrayBytes[option] = socketAddress[option];
                }

                httpServiceConfigSSLKey.pIpPort = ipArrayBytesPinHandle.AddrOfPinnedObject();
                GCHandle certificateHashPinHandle = GCHandle.Alloc(hash, GCHandleType.Pinned);

                // A new random AppId is generated for every binding; nothing in this code reads it
                // back.
                httpServiceConfigSSLParam.AppId = System.Guid.NewGuid();
                httpServiceConfigSSLParam.DefaultCertCheckMode = 0;
                httpServiceConfigSSLParam.DefaultFlags = HTTP_SERVICE_CONFIG_SSL_FLAG_NO_RAW_FILTER;
                httpServiceConfigSSLParam.DefaultRevocationFreshnessTime = 0;
                httpServiceConfigSSLParam.DefaultRevocationUrlRetrievalTimeout = 0;
                // StoreName.My becomes the wide string "My" naming the store that holds the
                // certificate.
                httpServiceConfigSSLParam.pSslCertStoreName = storeName.ToString();
                httpServiceConfigSSLParam.pSslHash = certificateHashPinHandle.AddrOfPinnedObject();
                // Hash length in bytes, for example 20 for the SHA-1 thumbprint from
                // X509Certificate2.GetCertHash.
                httpServiceConfigSSLParam.SslHashLength = hash.Length;
                httpServiceConfigSSLSet.ParamDesc = httpServiceConfigSSLParam;
                httpServiceConfigSSLSet.KeyDesc = httpServiceConfigSSLKey;

                // Sized from the managed layout of the combined key-plus-parameters structure, and
                // the same size is passed as the input length.
                IntPtr pInputConfigInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLSet)));
                // The false argument is used because the block is freshly allocated and holds no
                // earlier structure whose strings would need freeing.
                Marshal.StructureToPtr(httpServiceConfigSSLSet, pInputConfigInfo, false);
                returnCode = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                    pInputConfigInfo, Marshal.SizeOf(httpServiceConfigSSLSet), IntPtr.Zero);

                // An existing binding on this address and port is replaced: it is deleted with the
                // same input and then set again. If the delete fails, its code is returned and
                // nothing is set.
                if (returnCode == ErrorAlreadyExists)
                {
                    returnCode = HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                        pInputConfigInfo, Marshal.SizeOf(httpServiceConfigSSLSet), IntPtr.Zero);
                    if (returnCode == NoError)
                    {
                        returnCode = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                            pInputConfigInfo, Marshal.SizeOf(httpServiceConfigSSLSet), IntPtr.Zero);
                    }
                }

                // Freed on every path after a successful initialization, including when set or
                // delete fails.
                Marshal.DestroyStructure(pInputConfigInfo, typeof(HttpServiceConfigSSLSet));
                Marshal.FreeCoTaskMem(pInputConfigInfo);
                ipArrayBytesPinHandle.Free();
                certificateHashPinHandle.Free();
                HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            }

            // Returns 0 on success, or the code from whichever of initialize, set or delete failed
            // last.
            return returnCode;
        }

        /// <summary>
        /// Get the certificate hash authorized for a given ip and port.
        /// </summary>
        /// <param name="ipAddress">The IP addresss to query</param>
        /// <param name="port">The port to query. </param>
        /// <returns>certificate hash</returns>
        private static byte[] GetCertificateHash(string ipAddress, uint port)
        {
            var version = new HttpapiVersion(1, 0);
            // Returns null rather than an error code when initialization fails, so callers cannot
            // tell that case from an absent binding.
            uint returnCode = HttpInitialize(version, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (returnCode != NoError)
            {
                return null;
            }

            IPAddress ip = IPAddress.Parse(ipAddress);
            IPEndPoint ipEndPoint = new IPEndPoint(ip, (int)port);
            SocketAddress socketAddress = ipEndPoint.Serialize();
            var ipArrayBytes = new byte[socketAddress.Size];
            var ipArrayBytesPinHandle = GCHandle.Alloc(ipArrayBytes, GCHandleType.Pinned);
            for (int option = 0; option < socketAddress.Size; option++)
            {
                ipArrayBytes[option] = socketAddress[option];
            }

            // An exact query for this one address and port; Token keeps its default of zero.
            HttpServiceConfigSSLQuery infoObject = new HttpServiceConfigSSLQuery()
            {
                QueryDesc = HttpServiceConfigQueryType.HttpServiceConfigQueryExact,
                KeyDesc = new HttpServiceConfigSSLKey
                {
                    pIpPort = ipArrayBytesPinHandle.AddrOfPinnedObject()
                }
            };

            IntPtr structPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLQuery)));
            Marshal.StructureToPtr(infoObject, structPtr, false);
            // The zero-byte first buffer makes the first call report ErrorInsufficientBuffer
            // together with the length needed.
            IntPtr returnObjet = Marshal.AllocCoTaskMem(0);
            returnCode = HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                structPtr, Marshal.SizeOf(infoObject), returnObjet, 0, out int length, IntPtr.Zero);
            // Retries with a buffer of the reported length; any other first result, such as no
            // binding found, falls through and null is returned.
            if (returnCode == ErrorInsufficientBuffer)
            {
                Marshal.FreeCoTaskMem(returnObjet);
                returnObjet = Marshal.AllocCoTaskMem(length);
                returnCode = HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                    structPtr, Marshal.SizeOf(infoObject), returnObjet, length, out length, IntPtr.Zero);
            }

            byte[] hash = null;
            if (returnCode == NoError)
            {
                // The output buffer starts with the same key-plus-parameters layout used for
                // setting, so it is read back as that structure.
                HttpServiceConfigSSLSet info =
                    (HttpServiceConfigSSLSet)Marshal.PtrToStructure(returnObjet, typeof(HttpServiceConfigSSLSet));
                // pSslHash is read while the returned buffer is still allocated, so the copy has
                // to happen before the free below.
                if (info.ParamDesc.SslHashLength > 0)
                {
                    hash = new byte[info.ParamDesc.SslHashLength];
                    Marshal.Copy(info.ParamDesc.pSslHash, hash, 0, hash.Length);
                }
            }

            // Both unmanaged blocks are freed and the API terminated on every path past
            // initialization.
            Marshal.FreeCoTaskMem(structPtr);
            Marshal.FreeCoTaskMem(returnObjet);
            ipArrayBytesPinHandle.Free();
            HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            return hash;
        }

        /// <summary>
        /// Unassociates the certificate from the given ip and port.
        /// </summary>
        /// <param name="ipAddress">The IP addresss to unbind</param>
        /// <param name="port">The port to unbind</param>
        /// <returns>returns the error code.</returns>
        private static uint UnbindCertificate(string ipAddress, uint port)
        {
            // An address with no binding yields NoError, because FileNotFoundError is mapped to
            // success below.
            uint returnCode = NoError;
            var version = new HttpapiVersion(1, 0);
            returnCode = HttpInitialize(version, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (returnCode == NoError)
            {
                IPAddress ip = IPAddress.Parse(ipAddress);
                IPEndPoint ipEndPoint = new IPEndPoint(ip, (int)port);
                var socketAddress = ipEndPoint.Serialize();
                var ipArrayBytes = new byte[socketAddress.Size];
                var ipArrayBytesPinHandle = GCHandle.Alloc(ipArrayBytes, GCHandleType.Pinned);
                for (int option = 0; option < socketAddress.Size; option++)
                {
                    ipArrayBytes[option] = socketAddress[option];
                }

                // Only the address key is filled in; the parameters keep their default values.
                HttpServiceConfigSSLSet httpServiceConfigSSLSet = new HttpServiceConfigSSLSet()
                {
                    KeyDesc = new HttpServiceConfigSSLKey()
                    {
                        pIpPort = ipArrayBytesPinHandle.AddrOfPinnedObject()
                    }
                };
                IntPtr pInputConfigInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLSet)));
                Marshal.StructureToPtr(httpServiceConfigSSLSet, pInputConfigInfo, false);
                returnCode = HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                    pInputConfigInfo, Marshal.SizeOf(httpServiceConfigSSLSet), IntPtr.Zero);
                Marshal.FreeCoTaskMem(pInputConfigInfo);
                ipArrayBytesPinHandle.Free();
                HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            }

            // The mapping also applies when HttpInitialize itself returned this same code.
            if (returnCode == FileNotFoundError)
            {
                returnCode = NoError;
            }

            return returnCode;
        }

        /// <summary>
        /// Declared with SetLastError, but results are taken only from the returned code, never
        /// from Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpDeleteServiceConfiguration(IntPtr serviceIntPtr, HttpServiceConfigId configId,
            IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpInitialize(HttpapiVersion version, uint flags, IntPtr pReserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpQueryServiceConfiguration(IntPtr serviceIntPtr, HttpServiceConfigId configId,
            IntPtr pConfigInformation, int configInformationLength, IntPtr pOutputConfigInfo, int outputConfigInfoLength,
            out int pReturnLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpSetServiceConfiguration(IntPtr serviceIntPtr, HttpServiceConfigId configId,
            IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpTerminate(uint flags, IntPtr pReserved);

        /// <summary>
        /// Two 16-bit fields, major then minor, passed by value to HttpInitialize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct HttpapiVersion
        {
            public HttpapiVersion(ushort majorVersion, ushort minorVersion)
            {
                HttpApiMajorVersion = majorVersion;
                HttpApiMinorVersion = minorVersion;
            }

            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;
        }

        /// <summary>
        /// Members take the values 0 to 3 in order; only HttpServiceConfigSSLCertInfo, value 1, is
        /// passed.
        /// </summary>
        private enum HttpServiceConfigId
        {
            HttpServiceConfigIPListenList = 0,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
            HttpServiceConfigMax
        }

        /// <summary>
        /// Passed to every HttpInitialize and to its matching HttpTerminate.
        /// </summary>
        private const uint HTTP_INITIALIZE_CONFIG = 0x00000002;

        /// <summary>
        /// Holds only a pointer to sockaddr bytes that the caller has pinned.
        /// </summary>
        private struct HttpServiceConfigSSLKey
        {
            public IntPtr pIpPort;
        }

        /// <summary>
        /// Field order and types must stay as declared, since the native side reads this structure
        /// by position; the LPWStr fields are marshalled as wide-string pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HttpServiceConfigSSLParam
        {
            public int SslHashLength;
            public IntPtr pSslHash;
            public Guid AppId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSslCertStoreName;
            public uint DefaultCertCheckMode;
            public int DefaultRevocationFreshnessTime;
            public int DefaultRevocationUrlRetrievalTimeout;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlIdentifier;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlStoreName;
            public uint DefaultFlags;
        }

        private enum HttpServiceConfigQueryType
        {
            HttpServiceConfigQueryExact = 0,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax
        }

        /// <summary>
        /// Passed by pointer as the query input; the Exact query type together with KeyDesc selects
        /// a single binding.
        /// </summary>
        private struct HttpServiceConfigSSLQuery
        {
            public HttpServiceConfigQueryType QueryDesc;
            public HttpServiceConfigSSLKey KeyDesc;
            public int Token;
        }

        /// <summary>
        /// Key first, then parameters; the set and delete inputs and the query output all use this
        /// layout.
        /// </summary>
        private struct HttpServiceConfigSSLSet
        {
            public HttpServiceConfigSSLKey KeyDesc;
            public HttpServiceConfigSSLParam ParamDesc;
        }

        /// <summary>
        /// Win32 codes compared against the API's uint return values.
        /// </summary>
        private const int NoError = 0;
        private const int ErrorAlreadyExists = 183;
        private const int ErrorInsufficientBuffer = 122;

        const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NO_RAW_FILTER = 0x00000004;
        const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT = 0x00000002;
        const uint HTTP_SERVICE_CONFIG_SSL_FLAG_USE_DS_MAPPER = 0x00000001;
        /// <summary>
        /// The unbind helper reads this as no binding present and turns it into NoError.
        /// </summary>
        const uint FileNotFoundError = 0x00000002;
    }
}
