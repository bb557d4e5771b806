using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.CodeDom.Compiler;
using System.Threading;
using System.Security;
using System.Linq;
using Microsoft.CSharp;

namespace Lantedor.Diagnostics.Logging.Etw
{
    /// <summary>
    /// High performance ETW event provider.
    /// </summary>
    /// <remarks>
    /// Very similar to ETW on Windows Vista. For more information, read the ETW specs.
    /// In order to use this, the provider needs to be registered.
    /// </remarks>
    public sealed class EtwProvider : IDisposable
    {
        private Guid m_providerGuid;
        private long m_registrationHandle;
        private byte[] m_rawManifest;
        private NativeEtw.EtwEnableCallback m_enableCallback;

        /// <summary>
        /// Indicates whether or not a session has the provider enabled.
        /// </summary>
        public bool IsEnabled { get; private set; } = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="EtwProvider" /> class.
        /// </summary>
        /// <param name="providerGuid">The GUID that identifies the provider to register.</param>
        /// <param name="rawManifest">The provider's instrumentation manifest.</param>
        public unsafe EtwProvider(Guid providerGuid, byte[] rawManifest = null)
        {
            m_providerGuid = providerGuid;
            m_rawManifest = rawManifest;
            m_enableCallback = this.OnEnableCallback;
            NativeEtw.EventRegister(ref m_providerGuid, m_enableCallback, null, out m_registrationHandle);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtwProvider" /> class.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <param name="rawManifest">The raw manifest.</param>
        public EtwProvider(string providerName, byte[] rawManifest = null)
            : this(GenerateGuidFromName(providerName), rawManifest)
        {
        }

        /// <summary>
        /// Called when the event kernel does level and keyword filtering.
        /// </summary>
        /// <param name="sourceId">The source id.</param>
        /// <param name="isEnabled">The is enabled.</param>
        /// <param name="level">The level.</param>
        /// <param name="matchAnyKeywords">The match any keywords.</param>
        /// <param name="matchAllKeywords">The match all keywords.</param>
        /// <param name="filterData">The filter data.</param>
        /// <param name="callbackContext">The callback context.</param>
        private unsafe void OnEnableCallback
        (
            ref Guid sourceId,
            int isEnabled,
            byte level,
            long matchAnyKeywords,
            long matchAllKeywords,
            void* filterData,
            void* callbackContext
        )
        {
            switch (isEnabled)
            {
                case NativeEtw.EVENT_CONTROL_CODE_DISABLE_PROVIDER:
                    IsEnabled = false;
                    break;

                case NativeEtw.EVENT_CONTROL_CODE_ENABLE_PROVIDER:
                    IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Writes an ETW event
        /// </summary>
        /// <param name="descriptor">The event descriptor.</param>
        /// <param name="data">The event payload data.</param>
        /// <param name="dataCount">The number of payload data items.</param>
        /// <returns><c>true</c> if event was successfully written, <c>false</c> otherwise</returns>
        public unsafe bool WriteEvent(ref EtwEventDescriptor descriptor, EtwEventData* data, int dataCount)
        {
            int errorCode = NativeEtw.EventWrite(m_registrationHandle, ref descriptor, dataCount, data);
            if (errorCode != 0)
            {
                SetLastError(errorCode);
                return false;
            }

            return true;
        }

        // Translate error code to write event error
        [ThreadStatic]
        private static EtwWriteEventErrorCode t_lastError;

        private void SetLastError(int errorCode)
        {
            switch (errorCode)
            {
                case 0:
                    t_lastError = EtwWriteEventErrorCode.NoError;
                    break;

                case NativeEtw.ERROR_MORE_DATA:
                case NativeEtw.ERROR_ARITHMETIC_OVERFLOW:
                    t_lastError = EtwWriteEventErrorCode.EventTooBig;
                    break;

                case NativeEtw.ERROR_NOT_ENOUGH_MEMORY:
                    t_lastError = EtwWriteEventErrorCode.NoFreeBuffers;
                    break;

                default:
                    t_lastError = EtwWriteEventErrorCode.Other;
                    break;
            }
        }

        /// <summary>
        /// Gets the last write event error that occurred on this thread
        /// </summary>
        /// <returns>Last write event error. There is no guarantee that the success of a call to WriteEvent will reset the value to NoError.</returns>
        public EtwWriteEventErrorCode GetLastWriteEventError()
        {
            return t_lastError;
        }

        /// <summary>
        /// Unregisters the provider if currently registered.
        /// </summary>
        private void Unregister()
        {
            long handle = Interlocked.Exchange(ref m_registrationHandle, 0);
            if (handle != 0)
            {
                NativeEtw.EventUnregister(handle);
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="EtwProvider" /> class.
        /// </summary>
        ~EtwProvider()
        {
            this.Unregister();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.IsEnabled = false;
            this.Unregister();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Generates a Guid based on a provider name
        /// </summary>
        /// <param name="name">Name of the provider.</param>
        /// <returns>Guid based on the name of the provider.</returns>
        public static Guid GenerateGuidFromName(string name)
        {
            name = name.ToUpperInvariant();

            var data = new byte[(name.Length * 2) + 16];

            uint[] namespaceGuid = new uint[]
            {
                0x482C2DB2, 0xC39047c8,   // The GUID is defined as
                0x87F81A15, 0xBFC130FB    // {482C2DB2-C390-47C8-87F8-1A15BFC130FB}
            };

            // Convert to big endian and put it in the input buffer. 
            for (int i = 3; 0 <= i; --i)
            {
                data[i] = (byte)namespaceGuid[0];
                namespaceGuid[0] >>= 8;
                data[i + 4] = (byte)namespaceGuid[1];
                namespaceGuid[1] >>= 8;
                data[i + 8] = (byte)namespaceGuid[2];
                namespaceGuid[2] >>= 8;
                data[i + 12] = (byte)namespaceGuid[3];
                namespaceGuid[3] >>= 8;
            }

            // Append input name bytes in big-endian. 
            for (int i = 0; i < name.Length; i++)
            {
                data[2 * i + 16 + 1] = (byte)name[i];
                data[2 * i + 16 + 0] = (byte)(name[i] >> 8);
            }

            // Hash it
            byte[] hash;
            using (SHA1 sha = SHA1.Create())
            {
                hash = sha.ComputeHash(data);
            }

            // Create GUID out of first 16 bytes of hash with a few
            // modifications per RFC 4122 Section 4.3.
            int a = (((((hash[3] << 8) + hash[2]) << 8) + hash[1]) << 8) + hash[0];
            short b = unchecked((short)((hash[5] << 8) + hash[4])); // can overflow
            short c = unchecked((short)((hash[7] << 8) + hash[6])); // can overflow

            c = unchecked((short)((c & 0x0FFF) | (5 << 12)));

            return new Guid(a, b, c, hash[8], hash[9], hash[10], hash[11], hash[12], hash[13], hash[14], hash[15]);
        }

        /// <summary>
        /// Determines whether the specified provider has an event log registered manifest.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <returns><c>true</c> if manifest exists; otherwise, <c>false</c>.</returns>
        public static bool IsEventLogRegistered(string providerName)
        {
            int exitCode = Run(Environment.CurrentDirectory, "wevtutil", string.Format("gl {0}", Quote(providerName)), false);
            return (exitCode == 0);
        }

        /// <summary>
        /// Registers the specified manifest in the event log.
        /// </summary>
        /// <param name="manifestPath">Path to the ETW manifest.</param>
        /// <param name="createManifestDll">if set to <c>true</c> the manifest DLL will be created before registration. (default: true)</param>
        /// <param name="verbose">if set to <c>true</c> output wevtutil and manifest generation steps.</param>
        /// <exception cref="InvalidOperationException">wevtutil failed to install the manifest (e.g. without elevated rights).</exception>
        public static void RegisterEventLog(string manifestPath, bool createManifestDll = true, bool verbose = false)
        {
            manifestPath = Path.GetFullPath(manifestPath);

            Run(Environment.CurrentDirectory, "wevtutil", string.Format("um \"{0}\"", manifestPath), verbose);

            if (createManifestDll)
            {
                CreateManifestDll(manifestPath, verbose);
            }

            int exitCode = Run(Environment.CurrentDirectory, "wevtutil", string.Format("im \"{0}\"", manifestPath), verbose);
            if (exitCode != 0)
            {
                throw new InvalidOperationException(string.Format("wevtutil failed to install the manifest '{0}' (exit code {1}).", manifestPath, exitCode));
            }
        }

        public static void CreateManifestDll(string manifestPath, bool verbose = false)
        {
            string generationFolder = Path.GetFullPath("ManifestGeneration");
            manifestPath = Path.GetFullPath(manifestPath);

            Directory.CreateDirectory(generationFolder);

            string manifestDllPath = Path.ChangeExtension(manifestPath, "dll");
            string manifestDllFileName = Path.GetFileName(manifestDllPath);
            string manifestDllGenerationPath = Path.Combine(generationFolder, manifestDllFileName);

            // Resource compilation 
            Run(generationFolder, "MC", Quote(manifestPath), verbose);

            string rcPath = Path.ChangeExtension(manifestDllGenerationPath, "rc");
            Run(generationFolder, "RC", Quote(rcPath), verbose);

            string resPath = Path.ChangeExtension(manifestDllGenerationPath, "res");
            CompileManifestDll(resPath, manifestDllGenerationPath, verbose);

            File.Copy(manifestDllGenerationPath, manifestDllPath, true);

            // Cleanup intermediate files
            try
            {
                Directory.Delete(generationFolder, true);
            }
            catch
            {
                if (verbose)
                {
                    Console.WriteLine("Unable to delete ManifestGeneration folder.");
                }
            }
        }

        /// <summary>
        /// Sets the maximum log size of the specified log.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <param name="sizeInMB">The size in megabytes.</param>
        /// <param name="verbose">if set to <c>true</c> output wevtutil steps.</param>
        public static void SetMaxSize(string providerName, int sizeInMB, bool verbose = false)
        {
            Run(Environment.CurrentDirectory, "wevtutil", string.Format("sl {0} /ms:{1}", Quote(providerName), (long)sizeInMB * 1024 * 1024), verbose);
        }

        /// <summary>
        /// Unregisters the specified manifest from the event log.
        /// </summary>
        /// <remarks>
        /// Requires elevated rights to execute.
        /// </remarks>
        /// <param name="manifestPath">Path to the ETW manifest.</param>
        /// <param name="verbose">if set to <c>true</c> output wevtutil steps.</param>
        public static void UnregisterEventLog(string manifestPath, bool verbose = false)
        {
            Run(Environment.CurrentDirectory, "wevtutil", string.Format("um \"{0}\"", manifestPath), verbose);
        }

        /// <summary>
        /// Compiles the manifest.
        /// </summary>
        /// <remarks>
        /// Uses the C# compiler to embed the compiled manifest resource into a DLL.
        /// </remarks>
        /// <param name="manifestResPath">The manifest resource path.</param>
        /// <param name="outputDllPath">Output DLL path.</param>
        /// <param name="verbose">if set to <c>true</c> output compilation errors.</param>
        public static void CompileManifestDll(string manifestResPath, string outputDllPath, bool verbose)
        {
            using (CSharpCodeProvider cscp = new CSharpCodeProvider())
            {
                var ops = new CompilerParameters()
                {
                    OutputAssembly = outputDllPath,
                    Win32Resource = manifestResPath,
                    GenerateExecutable = false
                };


                var cr = cscp.CompileAssemblyFromSource(ops, new string[] { string.Empty });

                if (verbose && cr.Errors.Count > 0)
                {
                    foreach(var e in cr.Errors)
                        Console.Error.WriteLine(e.ToString());
                }
            }
        }

        private static string Quote(string s)
        {
            return "\"" + (s ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        private static int Run(string workingDir, string fileName, string args, bool verbose = false)
        {
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = fileName,
                    Arguments = args,
                    WorkingDirectory = workingDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = !verbose,
                    RedirectStandardOutput = !verbose
                };

                p.Start();
                if (!verbose)
                {
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                }
                p.WaitForExit();

                return p.ExitCode;
            }
        }

        /// <summary>
        /// EVENT information class
        /// </summary>
        private static class NativeEtw
        {
            #region Constants 

            private const string ADVAPI32 = "advapi32.dll";

            public const int EVENT_CONTROL_CODE_DISABLE_PROVIDER = 0;
            public const int EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1;

            public const int ERROR_NOT_ENOUGH_MEMORY = 8;
            public const int ERROR_MORE_DATA = 234;
            public const int ERROR_ARITHMETIC_OVERFLOW = 534;
            #endregion
            #region EventRegister

            /// <summary>
            /// Native API call to register providers
            /// </summary>
            /// <param name="providerId">Guid of the provider</param>
            /// <param name="enableCallback">Enable callback function</param>
            /// <param name="callbackContext">Context for callback function</param>
            /// <param name="registrationHandle">Returned object for registration</param>
            [DllImport(ADVAPI32, SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = false, 
                CallingConvention = CallingConvention.Winapi)]
            public static extern unsafe uint EventRegister
            (
                [In] ref Guid providerId,
                [In] EtwEnableCallback enableCallback,
                [In] void* callbackContext,
                out long registrationHandle
            );

            /// <summary>
            /// Event Callback description
            /// 
            /// Must be public for C# to marshall this.
            /// </summary>
            /// <param name="sourceId">Guid of the source</param>
            /// <param name="isEnabled">Whether event is enabled or not</param>
            /// <param name="level">Level of logging</param>
            /// <param name="matchAnyKeywords">Keywords that the provider is interested</param>
            /// <param name="matchAllKeywords">Keywords that the provider is interested</param>
            /// <param name="filterData">filter</param>
            /// <param name="callbackContext">Context for callback</param>
            public unsafe delegate void EtwEnableCallback
            (
                [In] ref Guid sourceId,
                [In] int isEnabled,
                [In] byte level,
                [In] long matchAnyKeywords,
                [In] long matchAllKeywords,
                [In] void* filterData,
                [In] void* callbackContext
            );

            #endregion
            #region EventWrite

            /// <summary>
            /// Native API to write an event
            /// </summary>
            /// <param name="registrationHandle">Registration handle for the provider</param>
            /// <param name="eventDescriptor">Event descriptor</param>
            /// <param name="userDataCount">Number of payload items</param>
            /// <param name="userData">Payload of the event</param>
            [DllImport(ADVAPI32, SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = false,
                CallingConvention = CallingConvention.Winapi)]
            public static extern unsafe int EventWrite
            (
                [In] long registrationHandle,
                [In] ref EtwEventDescriptor eventDescriptor,
                [In] int userDataCount,
                [In] EtwEventData* userData
            );

            #endregion
            #region EventUnregister

            /// <summary>
            /// Unregister provider API
            /// </summary>
            /// <param name="registrationHandle">Provider registration handle</param>
            [DllImport(ADVAPI32, SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = false, 
                CallingConvention = CallingConvention.Winapi)]
            public static extern uint EventUnregister
            (
                [In] long registrationHandle
            );

            #endregion
        }
    }
}
