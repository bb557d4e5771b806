/*
 * The updater's link to the SharpHal service: one command line at a time over the service's
 * "SharpService" pipe (an "Error: ..." reply throws), the installed service's program (its image
 * path in the service registry) and version, and starting/stopping the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;

namespace Lantedor.Sharp.Firmware.Helpers
{
    internal class SharpHalHelper : IDisposable
    {
        private const string ServiceName = "SharpHal";
        private const string PipeName = "SharpService";
        private const int ConnectTimeout = 10000;
        private const string ServiceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + ServiceName;

        private readonly NamedPipeClientStream m_pipe;
        private readonly StreamReader m_reader;
        private readonly StreamWriter m_writer;

        public SharpHalHelper()
        {
            m_pipe = new NamedPipeClientStream(PipeName);
            m_pipe.Connect(ConnectTimeout);
            m_reader = new StreamReader(m_pipe);
            m_writer = new StreamWriter(m_pipe) { AutoFlush = true };
        }

        /// <summary>The program of the installed service.</summary>
        public static string Location
        {
            get
            {
                var imagePath = Registry.GetValue(ServiceKey, "ImagePath", null) as string;
                if (string.IsNullOrEmpty(imagePath))
                {
                    throw new InvalidOperationException(ServiceName + " is not installed");
                }

                // "C:\path\Sharp.Hal.Server.exe" [arguments]
                imagePath = imagePath.Trim();
                return imagePath.StartsWith("\"") ? imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1) : imagePath;
            }
        }

        /// <summary>The file version of the installed service.</summary>
        public static string Version
        {
            get { return FileVersionInfo.GetVersionInfo(Location).FileVersion; }
        }

        public static void EnsureServiceStarted(ILogStream logStream)
        {
            ServiceHelper.SetRunningStatus(logStream, ServiceName, true);
        }

        public static void EnsureServiceStopped(ILogStream logStream)
        {
            ServiceHelper.SetRunningStatus(logStream, ServiceName, false);
        }

        public string Exec(string command)
        {
            m_writer.WriteLine(command);
            var reply = m_reader.ReadLine();
            if (reply == null || reply.StartsWith("Error:"))
            {
                throw new InvalidOperationException(string.Format("{0} failed: {1}", command, reply ?? "no reply"));
            }
            return reply;
        }

        public void Dispose()
        {
            m_pipe.Dispose();
        }
    }
}
