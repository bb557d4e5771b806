/*
 * Binds, unbinds and looks up the TLS server certificate for a port through the native HTTP
 * service configuration functions in httpapi.dll. Each public operation calls a private helper
 * that calls HttpInitialize, serializes an IP endpoint into a pinned byte array, marshals a
 * configuration structure into unmanaged memory and makes the native call. The helper then frees
 * that memory and the pins and calls HttpTerminate. Binding and unbinding act on the IPv6 wildcard
 * address first and then the IPv4 wildcard address, and turn a nonzero native status into a
 * Win32Exception. Lookups query only the IPv4 wildcard address, and thumbprints are converted
 * between hex strings and hash bytes.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Utilities.Encoders;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Certificates
{
    public class HttpApi : IHttpApi
    {
        /// <summary>
        /// Status codes that the helpers compare with the uint results of the native calls;
        /// FileNotFoundError is treated as success when unbinding.
        /// </summary>
        private const int ErrorAlreadyExists = 183;
        private const int ErrorInsufficientBuffer = 122;
        private const uint FileNotFoundError = 2;
        /// <summary>
        /// Passed as the flags to both HttpInitialize and HttpTerminate, so each terminate uses the
        /// same flags as the initialize before it.
        /// </summary>
        private const uint HttpInitializeConfig = 2;
        private const uint HttpServiceConfigSslFlagNegotiateClientCert = 2;
        private const uint HttpServiceConfigSslFlagNoRawFilter = 4;
        private const uint HttpServiceConfigSslFlagUseDsMapper = 1;
        private const int NoError = 0;

        /// <summary>
        /// The native functions return their status directly as a uint; the helpers pass that value
        /// up, and the public methods decide whether to throw.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpDeleteServiceConfiguration(
            IntPtr serviceIntPtr,
            HttpServiceConfigId configId,
            IntPtr pConfigInformation,
            int configInformationLength,
            IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpInitialize(HttpapiVersion version, uint flags, IntPtr pReserved);

        /// <summary>
        /// GetCertificateHash calls this twice: first with a zero-length output buffer so that
        /// pReturnLength reports the size needed, then with a buffer of that size.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpQueryServiceConfiguration(
            IntPtr serviceIntPtr,
            HttpServiceConfigId configId,
            IntPtr pConfigInformation,
            int configInformationLength,
            IntPtr pOutputConfigInfo,
            int outputConfigInfoLength,
            out int pReturnLength,
            IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpSetServiceConfiguration(
            IntPtr serviceIntPtr,
            HttpServiceConfigId configId,
            IntPtr pConfigInformation,
            int configInformationLength,
            IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpTerminate(uint flags, IntPtr pReserved);

        /// <summary>
        /// Passes only the hash from GetCertHash; the binding refers to the certificate by that
        /// hash in the store named My, not by the certificate object.
        /// </summary>
        public void BindCertificate(X509Certificate2 x509Certificate2, uint port,
            bool requireClientCertificate = false)
        {
            BindCertificate(x509Certificate2.GetCertHash(), port, requireClientCertificate);
        }

        /// <summary>
        /// The thumbprint is decoded as hex into hash bytes, so "AB01" becomes the two bytes 0xAB
        /// and 0x01.
        /// </summary>
        public void BindCertificate(string x509Certificate2Thumbprint, uint port,
            bool requireClientCertificate = false)
        {
            BindCertificate(Hex.Decode(x509Certificate2Thumbprint), port, requireClientCertificate);
        }

        /// <summary>
        /// Only the IPv4 wildcard address is queried, so a port bound only on the IPv6 wildcard
        /// reports false. A null hash, whether from a failed initialize, a failed query or an empty
        /// stored hash, also gives false.
        /// </summary>
        public bool IsPortBound(uint sourcePort, out string certificateThumbprint)
        {
            // Set first because the out parameter must also be assigned on the false path.
            certificateThumbprint = string.Empty;

            var certHash = GetCertificateHash(IPAddress.Any.ToString(), sourcePort);
            if (certHash == null)
            {
                return false;
            }

            // The hash bytes are encoded as hex digits and then read as text, so a 20-byte hash
            // gives a 40-character thumbprint.
            var hexBytes = Hex.Encode(certHash);
            certificateThumbprint = Encoding.UTF8.GetString(hexBytes);
            return true;
        }

        /// <summary>
        /// Unbinds IPv6 first, and a failure there throws before the IPv4 binding is touched. The
        /// helper maps FileNotFoundError to 0, so unbinding a port that has no binding does not
        /// throw.
        /// </summary>
        public void UnbindCertificate(uint port)
        {
            // Unbind both IPv6Any and IPv4Any
            var v6Result = UnbindCertificate(IPAddress.IPv6Any.ToString(), port);
            // Any other nonzero status, including one from a failed HttpInitialize, becomes a
            // Win32Exception carrying that code; uint.MaxValue passes without an exception.
            if (v6Result != NoError && v6Result != uint.MaxValue)
            {
                throw new Win32Exception(Convert.ToInt32(v6Result));
            }
            var v4Result = UnbindCertificate(IPAddress.Any.ToString(), port);
            if (v4Result != NoError && v4Result != uint.MaxValue)
            {
                throw new Win32Exception(Convert.ToInt32(v4Result));
            }
        }

        /// <summary>
        /// Both public overloads use this method. Each helper call creates a separate binding with
        /// its own application id, so if the IPv4 call fails after the IPv6 call succeeded, the
        /// IPv6 binding stays in place.
        /// </summary>
        internal static void BindCertificate(byte[] certificateHash, uint port, bool requireClientCertificate)
        {
            // Bind both IPv6Any and IPv4Any
            var v6Result = BindCertificate(IPAddress.IPv6Any.ToString(), port, certificateHash, StoreName.My,
                requireClientCertificate);
            if (v6Result != NoError && v6Result != uint.MaxValue)
            {
                throw new Win32Exception(Convert.ToInt32(v6Result));
            }

            var v4Result = BindCertificate(IPAddress.Any.ToString(), port, certificateHash, StoreName.My,
                requireClientCertificate);
            if (v4Result != NoError && v4Result != uint.MaxValue)
            {
                throw new Win32Exception(Convert.ToInt32(v4Result));
            }
        }

        /// <summary>
        /// Returns the native status instead of throwing. If HttpInitialize fails, nothing is
        /// configured and its status is returned unchanged.
        /// </summary>
        private static uint BindCertificate(string ipAddress, uint port, byte[] hash, StoreName storeName,
            bool requireClientCertificate = false)
        {
            uint returnValue = 0;
            var version = new HttpapiVersion(1, 0);
            returnValue = HttpInitialize(version, HttpInitializeConfig, IntPtr.Zero);

            if (returnValue == NoError)
            {
                var configSslSet = new HttpServiceConfigSSLSet();
                var key = new HttpServiceConfigSSLKey();
                var inputParam = new HttpServiceConfigSSLParam();

                // IPEndPoint.Serialize produces the socket address bytes that the key points to:
                // 16 bytes for an IPv4 address and 28 for IPv6.
                var ip = IPAddress.Parse(ipAddress);
                var ipEndPoint = new IPEndPoint(ip, (int)port);
                var socketAddress = ipEndPoint.Serialize();
                var socketBytes = new byte[socketAddress.Size];

                // Pinned so the address stays valid while the native call reads it through
                // pIpPort; the handle is freed only after the last native call.
                var gcHandleSocketBytes = GCHandle.Alloc(socketBytes, GCHandleType.Pinned);
                for (var i = 0; i < socketAddress.Size; i++)
                {
                    socketBytes[i] = socketAddress[i];
                }
                key.pIpPort = gcHandleSocketBytes.AddrOfPinnedObject();

                // Pinned for the same reason, because pSslHash points straight at the managed
                // array.
                var gcCertHash = GCHandle.Alloc(hash, GCHandleType.Pinned);

                // A new id is made on every call, so rebinding the same port always records a
                // different application id.
                inputParam.AppId = Guid.NewGuid();
                inputParam.DefaultCertCheckMode = 0;
                // When no client certificate is required, the NoRawFilter flag is set; when one is
                // required, the NegotiateClientCert flag is set.
                if (requireClientCertificate)
                {
                    inputParam.DefaultFlags = HttpServiceConfigSslFlagNegotiateClientCert;
                }
                else
                {
                    inputParam.DefaultFlags = HttpServiceConfigSslFlagNoRawFilter;
                }
                inputParam.DefaultRevocationFreshnessTime = 0;
                inputParam.DefaultRevocationUrlRetrievalTimeout = 0;
                // Gives the store name as text, for example My for StoreName.My, which is
                // marshaled as a pointer to a wide string.
                inputParam.pSslCertStoreName = storeName.ToString();
                inputParam.pSslHash = gcCertHash.AddrOfPinnedObject();
                inputParam.SslHashLength = hash.Length;

                configSslSet.ParamDesc = inputParam;
                configSslSet.KeyDesc = key;

                // The key and the parameters are copied together into unmanaged memory, because
                // the native calls take a pointer and a length.
                var pInputConfigInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLSet)));
                Marshal.StructureToPtr(configSslSet, pInputConfigInfo, false);
                returnValue = HttpSetServiceConfiguration(IntPtr.Zero,
                    HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                    pInputConfigInfo, Marshal.SizeOf(configSslSet), IntPtr.Zero);
                // If the set call returns ErrorAlreadyExists, the existing binding for this
                // address and port is deleted with the same input and the set is tried once more.
                // If the delete fails, its status is returned and the set is not retried.
                if (ErrorAlreadyExists == returnValue)
                {
                    returnValue = HttpDeleteServiceConfiguration(IntPtr.Zero,
                        HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                        pInputConfigInfo, Marshal.SizeOf(configSslSet), IntPtr.Zero);
                    if (returnValue == NoError)
                    {
                        returnValue = HttpSetServiceConfiguration(IntPtr.Zero,
                            HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                            pInputConfigInfo, Marshal.SizeOf(configSslSet), IntPtr.Zero);
                    }
                }
                // Runs after the last native call whatever status it returned, freeing memory
                // first, then the pins, then calling HttpTerminate.
                Marshal.DestroyStructure(pInputConfigInfo, typeof(HttpServiceConfigSSLSet));
                Marshal.FreeCoTaskMem(pInputConfigInfo);
                gcHandleSocketBytes.Free();
                gcCertHash.Free();
                HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the bound hash bytes for one address and port, or null if initialize or the
        /// query fails or the stored hash is empty.
        /// </summary>
        private static byte[] GetCertificateHash(string ipAddress, uint port)
        {
            var version = new HttpapiVersion(1, 0);
            var returnValue = HttpInitialize(version, HttpInitializeConfig, IntPtr.Zero);
            if (returnValue != NoError)
            {
                return null;
            }

            var ip = IPAddress.Parse(ipAddress);
            var ipEndPoint = new IPEndPoint(ip, (int)port);
            var socketAddress = ipEndPoint.Serialize();
            var socketBytes = new byte[socketAddress.Size];

            var gcHandleSocketBytes = GCHandle.Alloc(socketBytes, GCHandleType.Pinned);
            for (var i = 0; i < socketAddress.Size; i++)
            {
                socketBytes[i] = socketAddress[i];
            }

            // An exact query for this single address and port; Token keeps its default of 0.
            var httpQueryServiceConfiguration = new HttpServiceConfigSSLQuery
            {
                QueryDesc = HttpServiceConfigQueryType.HttpServiceConfigQueryExact,
                KeyDesc =
                {
                    pIpPort = gcHandleSocketBytes.AddrOfPinnedObject()
                }
            };

            var pInputConfigInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLQuery)));
            Marshal.StructureToPtr(httpQueryServiceConfiguration, pInputConfigInfo, false);

            // A zero-byte buffer for the first query, which is expected to return
            // ErrorInsufficientBuffer and report the needed size in returnLength.
            var pOutputConfigInfo = Marshal.AllocCoTaskMem(0);

            returnValue = HttpQueryServiceConfiguration(IntPtr.Zero,
                HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                pInputConfigInfo, Marshal.SizeOf(httpQueryServiceConfiguration), pOutputConfigInfo, 0, out var returnLength,
                IntPtr.Zero);

            // The buffer is replaced with one of the reported size and the same query runs again.
            // Any other status goes straight to the result check.
            if (returnValue == ErrorInsufficientBuffer)
            {
                Marshal.FreeCoTaskMem(pOutputConfigInfo);
                pOutputConfigInfo = Marshal.AllocCoTaskMem(returnLength);

                returnValue = HttpQueryServiceConfiguration(IntPtr.Zero,
                    HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                pInputConfigInfo, Marshal.SizeOf(httpQueryServiceConfiguration), pOutputConfigInfo, returnLength, out returnLength,
                    IntPtr.Zero);
            }

            byte[] hash = null;
            if (returnValue == NoError)
            {
                // The output is read with the set structure layout, key first and then parameters.
                // The hash is copied out while the output buffer is still allocated, because
                // pSslHash was read from that buffer.
                HttpServiceConfigSSLSet configSsl =
                    (HttpServiceConfigSSLSet)Marshal.PtrToStructure(pOutputConfigInfo, typeof(HttpServiceConfigSSLSet));
                if (configSsl.ParamDesc.SslHashLength > 0)
                {
                    hash = new byte[configSsl.ParamDesc.SslHashLength];
                    Marshal.Copy(configSsl.ParamDesc.pSslHash, hash, 0, hash.Length);
                }
            }

            // Runs on every path after a successful initialize, including failed queries.
            Marshal.FreeCoTaskMem(pInputConfigInfo);
            Marshal.FreeCoTaskMem(pOutputConfigInfo);
            gcHandleSocketBytes.Free();
            HttpTerminate(HttpInitializeConfig, IntPtr.Zero);

            return hash;
        }

        /// <summary>
        /// Deletes the binding for one address and port and returns the native status.
        /// </summary>
        private static uint UnbindCertificate(string ipAddress, uint port)
        {
            uint returnValue = 0;
            var version = new HttpapiVersion(1, 0);
            returnValue = HttpInitialize(version, HttpInitializeConfig, IntPtr.Zero);

            if (returnValue == NoError)
            {
                var ip = IPAddress.Parse(ipAddress);
                var ipEndPoint = new IPEndPoint(ip, (int)port);

                var socketAddress = ipEndPoint.Serialize();
                var socketBytes = new byte[socketAddress.Size];

                var gcHandleSocketBytes = GCHandle.Alloc(socketBytes, GCHandleType.Pinned);
                for (var i = 0; i < socketAddress.Size; i++)
                {
                    socketBytes[i] = socketAddress[i];
                }

                // Only the key is filled in; the parameter part keeps its default values.
                var configSslSet = new HttpServiceConfigSSLSet
                {
                    KeyDesc =
                    {
                        pIpPort = gcHandleSocketBytes.AddrOfPinnedObject()
                    }
                };

                var pInputConfigInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLSet)));
                Marshal.StructureToPtr(configSslSet, pInputConfigInfo, false);

                returnValue = HttpDeleteServiceConfiguration(IntPtr.Zero,
                    HttpServiceConfigId.HttpServiceConfigSSLCertInfo,
                    pInputConfigInfo, Marshal.SizeOf(configSslSet), IntPtr.Zero);
                Marshal.FreeCoTaskMem(pInputConfigInfo);
                gcHandleSocketBytes.Free();
                HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
            }

            // Checked outside the initialize branch, so it applies to whatever status returnValue
            // holds at this point; this is why unbinding a missing binding counts as success.
            if (returnValue == FileNotFoundError)
            {
                returnValue = 0;
            }

            return returnValue;
        }

        /// <summary>
        /// The version passed to HttpInitialize; every helper asks for 1.0. Pack = 2 places the two
        /// ushorts back to back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct HttpapiVersion
        {
            public readonly ushort HttpApiMajorVersion;
            public readonly ushort HttpApiMinorVersion;

            public HttpapiVersion(ushort majorVersion, ushort minorVersion)
            {
                this.HttpApiMajorVersion = majorVersion;
                this.HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// The values run from 0 in the order declared and go straight to the native calls, so the
        /// order must not change; HttpServiceConfigSSLCertInfo is 1.
        /// </summary>
        private enum HttpServiceConfigId
        {
            HttpServiceConfigIPListenList,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
            HttpServiceConfigMax
        }

        /// <summary>
        /// Only HttpServiceConfigQueryExact, whose value is 0, is used here.
        /// </summary>
        private enum HttpServiceConfigQueryType
        {
            HttpServiceConfigQueryExact,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax
        }

        /// <summary>
        /// Holds the pointer to the pinned socket address bytes. C# structs are laid out
        /// sequentially by default, so this marshals as a single pointer.
        /// </summary>
        private struct HttpServiceConfigSSLKey
        {
            public IntPtr pIpPort;
        }

        /// <summary>
        /// The field order and types set the layout that the native call reads, so reordering
        /// fields changes what it sees. The string fields marshal as pointers to wide strings, and
        /// the two readonly ones stay null.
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
            public readonly string pDefaultSslCtlIdentifier;

            [MarshalAs(UnmanagedType.LPWStr)]
            public readonly string pDefaultSslCtlStoreName;

            public uint DefaultFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct HttpServiceConfigSSLQuery
        {
            public HttpServiceConfigQueryType QueryDesc;
            public HttpServiceConfigSSLKey KeyDesc;
            public readonly int Token;
        }

        /// <summary>
        /// The key followed by the parameters. This layout is the input for set and delete and is
        /// also how the query output is read back.
        /// </summary>
        private struct HttpServiceConfigSSLSet
        {
            public HttpServiceConfigSSLKey KeyDesc;
            public HttpServiceConfigSSLParam ParamDesc;
        }
    }
}
