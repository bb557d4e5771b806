/*
 * Manages HTTP.sys SSL certificate bindings for wildcard endpoints by calling httpapi.dll through
 * P/Invoke. Each public method works on a port by calling a private per-address helper twice,
 * first for the IPv6 wildcard and then for the IPv4 wildcard. A failing Win32 code from either
 * call becomes a Win32Exception. Each helper opens its own configuration session, turns the
 * endpoint into pinned sockaddr bytes and marshals a native structure into unmanaged memory. It
 * then issues the set, query or delete call, frees the block and calls HttpTerminate.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Lantedor.WebUpdater.Helpers
{
	public static class HttpApi
	{
		/// <summary>
		/// Numerical port value for to be used with a placeholder certificate hash.
		/// </summary>
		public const uint PlaceholderPort = 63636;

		/// <summary>
		/// Error code used when trying to create a service configuration when it already exists.
		/// </summary>
		private const int ErrorAlreadyExists = 183;

		/// <summary>
		/// Error code used when trying to query an existing service configuration when it doesn't exist.
		/// </summary>
		private const int ErrorInsufficientBuffer = 122;

		/// <summary>
		/// Error code used when trying to unbind an unexisting existing service configuration.
		/// </summary>
		private const uint FileNotFoundError = 2;

		/// <summary>
		/// Flag used to indicate the configuration to be initialized for configuration operations.
		/// </summary>
		private const uint HttpInitializeConfig = 2;

		/// <summary>
		/// Flag used to indicate the negotiation of client certificates on a particular IP endpoint should be enabled.
		/// </summary>
		private const uint HttpServiceConfigSslFlagNegotiateClientCert = 2;

		/// <summary>
		/// Flag used to indicate that raw filtering SSL connections should be disabled.
		/// </summary>
		private const uint HttpServiceConfigSslFlagNoRawFilter = 4;

		/// <summary>
		/// Flag used to indicate the use of the DS mapper should be enabled.
		/// </summary>
		private const uint HttpServiceConfigSslFlagUseDsMapper = 1;

		/// <summary>
		/// Return value indicating no error occurred during an operation.
		/// </summary>
		private const int NoError = 0;

		/// <summary>
		/// All imports return the Win32 error code directly, so the helpers compare that return
		/// value with NoError rather than reading the last-error value.
		/// </summary>
		[DllImport("httpapi.dll", EntryPoint = "HttpDeleteServiceConfiguration", SetLastError = true)]
		private static extern uint HttpDeleteServiceConfiguration(IntPtr serviceIntPtr, HttpServiceConfigId configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

		[DllImport("httpapi.dll", EntryPoint = "HttpInitialize", SetLastError = true)]
		private static extern uint HttpInitialize(HttpapiVersion version, uint flags, IntPtr pReserved);

		[DllImport("httpapi.dll", EntryPoint = "HttpQueryServiceConfiguration", SetLastError = true)]
		private static extern uint HttpQueryServiceConfiguration(IntPtr serviceIntPtr, HttpServiceConfigId configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOutputConfigInfo, int outputConfigInfoLength, out int pReturnLength, IntPtr pOverlapped);

		[DllImport("httpapi.dll", EntryPoint = "HttpSetServiceConfiguration", SetLastError = true)]
		private static extern uint HttpSetServiceConfiguration(IntPtr serviceIntPtr, HttpServiceConfigId configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

		[DllImport("httpapi.dll", EntryPoint = "HttpTerminate", SetLastError = true)]
		private static extern uint HttpTerminate(uint flags, IntPtr pReserved);

		/// <summary>
		/// Binds a SSL certificate to a port.
		/// </summary>
		/// <param name="x509Certificate2">The certificate to be bound.</param>
		/// <param name="port">The port to bind the SSL certificate to.</param>
		public static void BindCertificate(X509Certificate2 x509Certificate2, uint port)
		{
			// GetCertHash yields the certificate's hash bytes, which HTTP.sys uses together with
			// the store name My to locate the certificate.
			BindCertificate(x509Certificate2.GetCertHash(), port);
		}

		/// <summary>
		/// Creates a copy of the port configuration found on the source port onto the target port. If the source port
		/// is not found, the target port is simply unbound.
		/// </summary>
		/// <param name="targetPort">The target port.</param>
		/// <param name="sourcePort">The source port. Defaults to 63636, the placeholder certificate port.</param>
		/// <returns>True if the source port was found, false otherwise.</returns>
		public static bool DuplicatePortConfig(uint targetPort, uint sourcePort = PlaceholderPort)
		{
			// Only the IPv4 wildcard binding of the source port is read. A null hash also results
			// when HttpInitialize or the query fails, or when the stored hash is empty, so each of
			// those cases unbinds the target too.
			var certificateHash = GetCertificateHash(IPAddress.Any.ToString(), sourcePort);
			if (certificateHash == null)
			{
				// Example: port 63636 has no binding, so target port 443 loses both its IPv6 and
				// IPv4 wildcard bindings and false is returned.
				UnbindCertificate(targetPort);
				return false;
			}

			// The copied hash is bound on both wildcard addresses of the target and replaces any
			// binding already there.
			BindCertificate(certificateHash, targetPort);
			return true;
		}

		/// <summary>
		/// Unbinds a SSL certificate from the specified port.
		/// </summary>
		/// <param name="port">The port to unbind from.</param>
		public static void UnbindCertificate(uint port)
		{
			// IPv6 is handled first, so if the IPv4 call then throws, the IPv6 binding has already
			// been removed. A missing binding counts as success because the helper maps code 2 to
			// NoError.
			var result = UnbindCertificate(IPAddress.IPv6Any.ToString(), port);
			if (result != NoError && result != uint.MaxValue)
			{
				throw new Win32Exception(Convert.ToInt32(result));
			}

			result = UnbindCertificate(IPAddress.Any.ToString(), port);
			if (result != NoError && result != uint.MaxValue)
			{
				throw new Win32Exception(Convert.ToInt32(result));
			}
		}

		/// <summary>
		/// Uses the same two-address order as UnbindCertificate. An existing binding on either
		/// address is overwritten, and if IPv6 fails the exception is thrown before IPv4 is
		/// touched.
		/// </summary>
		internal static void BindCertificate(byte[] certificateHash, uint port)
		{
			var result = BindCertificate(IPAddress.IPv6Any.ToString(), port, certificateHash, StoreName.My);
			if (result != NoError && result != uint.MaxValue)
			{
				throw new Win32Exception(Convert.ToInt32(result));
			}

			result = BindCertificate(IPAddress.Any.ToString(), port, certificateHash, StoreName.My);
			if (result != NoError && result != uint.MaxValue)
			{
				throw new Win32Exception(Convert.ToInt32(result));
			}
		}

		private static uint BindCertificate(string ipAddress, uint port, byte[] hash, StoreName storeName)
		{
			uint returnCode = 0;
			var initializeVersion = new HttpapiVersion(1, 0);
			// If HttpInitialize fails, its code is returned as is and nothing is bound or
			// terminated; the public caller turns that code into an exception.
			returnCode = HttpInitialize(initializeVersion, HttpInitializeConfig, IntPtr.Zero);
			if (returnCode == NoError)
			{
				var sslConfigSet = new HttpServiceConfigSSLSet();
				var configKeySet = new HttpServiceConfigSSLKey();
				var configParamSet = new HttpServiceConfigSSLParam();

				// fill IPEndPoint structure with IP address and Port to listen on
				var address = IPAddress.Parse(ipAddress);
				var endPoint = new IPEndPoint(address, (int)port);
				// Serialize produces the native sockaddr layout, for example 28 bytes for an IPv6
				// endpoint and 16 for IPv4, with the port in network byte order.
				var socketAddress = endPoint.Serialize();

				var socketBytes = new byte[socketAddress.Size];
				// The bytes are pinned so the address stored in pIpPort stays valid while the
				// native call reads through it.
				var handleSockAddr = GCHandle.Alloc(socketBytes, GCHandleType.Pinned);
				var i = 0;

				for (; i < socketAddress.Size; i++)
				{
					socketBytes[i] = socketAddress[i];
				}

				configKeySet.pIpPort = handleSockAddr.AddrOfPinnedObject();

				// A fresh random AppId is made on every call, so the IPv6 and IPv4 bindings of one
				// port get different ids.
				configParamSet.AppId = Guid.NewGuid();
				configParamSet.DefaultCertCheckMode = 0;
				configParamSet.DefaultFlags = HttpServiceConfigSslFlagNoRawFilter;
				configParamSet.DefaultRevocationFreshnessTime = 0;
				configParamSet.DefaultRevocationUrlRetrievalTimeout = 0;
				configParamSet.pSslCertStoreName = storeName.ToString();

				// The hash is pinned for the same reason as the address bytes. SslHashLength tells
				// the native side how many bytes to read from pSslHash.
				var sslHashPtr = GCHandle.Alloc(hash, GCHandleType.Pinned);
				configParamSet.pSslHash = sslHashPtr.AddrOfPinnedObject();

				configParamSet.SslHashLength = hash.Length;

				sslConfigSet.ParamDesc = configParamSet;
				sslConfigSet.KeyDesc = configKeySet;

				// The nested key and parameter structs are laid out in one CoTaskMem block sized
				// from the sequential layouts below. String fields become pointers to separately
				// allocated wide-string copies.
				var ptrSslConfigSet = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLSet)));
				Marshal.StructureToPtr(sslConfigSet, ptrSslConfigSet, false);

				returnCode = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo, ptrSslConfigSet, Marshal.SizeOf(sslConfigSet), IntPtr.Zero);

				// Code 183 means this endpoint already has a binding. The binding is deleted and
				// the set is retried once, which makes binding an overwrite; if the delete fails,
				// its code is returned.
				if (ErrorAlreadyExists == returnCode)
				{
					returnCode = HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo, ptrSslConfigSet, Marshal.SizeOf(sslConfigSet), IntPtr.Zero);
					if (NoError == returnCode)
					{
						returnCode = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo, ptrSslConfigSet, Marshal.SizeOf(sslConfigSet), IntPtr.Zero);
					}
				}

				// Once HttpInitialize has succeeded, the block is freed and the session terminated
				// whether or not the set worked.
				Marshal.DestroyStructure<HttpServiceConfigSSLSet>(ptrSslConfigSet);
				Marshal.FreeCoTaskMem(ptrSslConfigSet);
				handleSockAddr.Free();
				sslHashPtr.Free();
				HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
			}

			return returnCode;
		}

		private static byte[] GetCertificateHash(string ipAddress, uint port)
		{
			uint returnCode;
			var initializeVersion = new HttpapiVersion(1, 0);
			returnCode = HttpInitialize(initializeVersion, HttpInitializeConfig, IntPtr.Zero);
			// A failed initialize is reported as null, the same as a missing binding.
			if (returnCode != NoError)
			{
				return null;
			}

			// fill IPEndPoint structure with IP address and Port to listen on
			var address = IPAddress.Parse(ipAddress);
			var endPoint = new IPEndPoint(address, (int)port);
			var socketAddress = endPoint.Serialize();

			var socketBytes = new byte[socketAddress.Size];
			var handleSockAddr = GCHandle.Alloc(socketBytes, GCHandleType.Pinned);
			var i = 0;

			for (; i < socketAddress.Size; i++)
			{
				socketBytes[i] = socketAddress[i];
			}

			// QueryExact asks for the single binding keyed by this endpoint. Token stays zero
			// because it is only used when enumerating.
			var serviceConfigQuery = new HttpServiceConfigSSLQuery
			{
				QueryDesc = HttpServiceConfigQueryType.HttpServiceConfigQueryExact,
				KeyDesc = new HttpServiceConfigSSLKey
				{
					pIpPort = handleSockAddr.AddrOfPinnedObject()
				}
			};

			var serviceConfigQueryWritePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLQuery)));
			Marshal.StructureToPtr(serviceConfigQuery, serviceConfigQueryWritePtr, false);

			var emptyAllocation = Marshal.AllocCoTaskMem(0);
			int length;
			// A zero-length output buffer makes the API write the needed size into length. Any
			// code other than 122 or 0 skips the retry and the copy, so null is returned.
			returnCode = HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo, serviceConfigQueryWritePtr, Marshal.SizeOf(serviceConfigQuery), emptyAllocation, 0, out length, IntPtr.Zero);

			// Result should be 122 since we provide 0 as buffer size and nothing to read.
			if (ErrorInsufficientBuffer == returnCode)
			{
				Marshal.FreeCoTaskMem(emptyAllocation);
				emptyAllocation = Marshal.AllocCoTaskMem(length);
				returnCode = HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo, serviceConfigQueryWritePtr, Marshal.SizeOf(serviceConfigQuery), emptyAllocation, length, out length, IntPtr.Zero);
			}

			byte[] certHash = null;
			if (NoError == returnCode)
			{
				// The buffer begins with the set structure, and pSslHash points at data held in
				// that same buffer. The hash is therefore copied out here, before emptyAllocation
				// is freed below.
				var result = Marshal.PtrToStructure<HttpServiceConfigSSLSet>(emptyAllocation);

				// A zero hash length leaves the result null, which DuplicatePortConfig treats as
				// no binding.
				if (result.ParamDesc.SslHashLength > 0)
				{
					certHash = new byte[result.ParamDesc.SslHashLength];
					Marshal.Copy(result.ParamDesc.pSslHash, certHash, 0, certHash.Length);
				}
			}

			Marshal.FreeCoTaskMem(serviceConfigQueryWritePtr);
			Marshal.FreeCoTaskMem(emptyAllocation);
			handleSockAddr.Free();
			HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
			return certHash;
		}

		private static uint UnbindCertificate(string ipAddress, uint port)
		{
			uint returnCode = 0;
			var initializeVersion = new HttpapiVersion(1, 0);
			returnCode = HttpInitialize(initializeVersion, HttpInitializeConfig, IntPtr.Zero);
			if (returnCode == NoError)
			{
				var endPoint = new IPEndPoint(IPAddress.Parse(ipAddress), (int)port);
				var socketAddress = endPoint.Serialize();

				var socketBytes = new byte[socketAddress.Size];
				var handleSockAddr = GCHandle.Alloc(socketBytes, GCHandleType.Pinned);
				var i = 0;

				for (; i < socketAddress.Size; i++)
				{
					socketBytes[i] = socketAddress[i];
				}

				// Only the key is filled in, because the delete is matched on the endpoint; the
				// parameter block stays zeroed.
				var sslConfigSet = new HttpServiceConfigSSLSet
				{
					KeyDesc = new HttpServiceConfigSSLKey
					{
						pIpPort = handleSockAddr.AddrOfPinnedObject()
					}
				};

				var ptrSslConfigSet = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HttpServiceConfigSSLSet)));
				Marshal.StructureToPtr(sslConfigSet, ptrSslConfigSet, false);

				returnCode = HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.HttpServiceConfigSSLCertInfo, ptrSslConfigSet, Marshal.SizeOf(sslConfigSet), IntPtr.Zero);

				Marshal.FreeCoTaskMem(ptrSslConfigSet);
				handleSockAddr.Free();
				HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
			}

			// Make sure we don't return an error code when nothing is bound because that's what we want.
			if (returnCode == FileNotFoundError)
				returnCode = NoError;

			// The code-2 mapping runs after the if block, so it also applies if HttpInitialize
			// itself returned 2.
			return returnCode;
		}

		/// <summary>
		/// Two 16-bit fields packed to match the native version structure; the helpers always pass
		/// 1.0.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 2)]
		private struct HttpapiVersion
		{
			public ushort HttpApiMajorVersion;
			public ushort HttpApiMinorVersion;

			public HttpapiVersion(ushort majorVersion, ushort minorVersion)
			{
				HttpApiMajorVersion = majorVersion;
				HttpApiMinorVersion = minorVersion;
			}
		}

		/// <summary>
		/// Members have no explicit values, so the native call receives their positions 0 to 3, and
		/// SSLCertInfo must stay at 1.
		/// </summary>
		private enum HttpServiceConfigId
		{
			// ReSharper disable InconsistentNaming
			HttpServiceConfigIPListenList,

			HttpServiceConfigSSLCertInfo,

			HttpServiceConfigUrlAclInfo,

			HttpServiceConfigMax
			// ReSharper restore InconsistentNaming
		}

		private enum HttpServiceConfigQueryType
		{
			// ReSharper disable InconsistentNaming
			HttpServiceConfigQueryExact,

			HttpServiceConfigQueryNext,

			HttpServiceConfigQueryMax
			// ReSharper restore InconsistentNaming
		}

		/// <summary>
		/// Holds only a pointer to the pinned sockaddr bytes, so those bytes must stay pinned until
		/// the native call returns.
		/// </summary>
		private struct HttpServiceConfigSSLKey
		{
			// ReSharper disable InconsistentNaming
			public IntPtr pIpPort;
			// ReSharper restore InconsistentNaming
		}

		/// <summary>
		/// The struct is marshalled sequentially, so field order and types must follow the native
		/// SSL parameter structure; reordering fields would shift every offset the API reads.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct HttpServiceConfigSSLParam
		{
			public Int32 SslHashLength;
			public IntPtr pSslHash;
			public Guid AppId;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string pSslCertStoreName;

			public uint DefaultCertCheckMode;
			public Int32 DefaultRevocationFreshnessTime;
			public Int32 DefaultRevocationUrlRetrievalTimeout;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string pDefaultSslCtlIdentifier;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string pDefaultSslCtlStoreName;

			public uint DefaultFlags;
		}

		private struct HttpServiceConfigSSLQuery
		{
			// ReSharper disable InconsistentNaming
			public HttpServiceConfigQueryType QueryDesc;

			public HttpServiceConfigSSLKey KeyDesc;

			public int Token;
			// ReSharper restore InconsistentNaming
		}

		/// <summary>
		/// The layout is key first, then parameters. This same layout is written for set and delete
		/// and read back from the query buffer in GetCertificateHash.
		/// </summary>
		private struct HttpServiceConfigSSLSet
		{
			// ReSharper disable InconsistentNaming
			public HttpServiceConfigSSLKey KeyDesc;

			public HttpServiceConfigSSLParam ParamDesc;
			// ReSharper restore InconsistentNaming
		}
	}
}
