/*
 * Builds simulated video units and keeps the ones it starts so they can be stopped as a group. The
 * static CreateUnit overloads chain into the widest one, which fills a UnitConfig with a new GUID,
 * a MAC address derived from it, ports and file names, and returns an initialized unit that has
 * not been started. CreateUnits picks free TCP ports for each unit, names it, creates it through
 * that chain, starts it and adds it to the list. Dispose stops every listed unit and empties the
 * list, and the indexers and enumerators read that same list.
 */
using System;
using System.Net.NetworkInformation;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Entity;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Lantedor.UnitSimulator.Utilities
{
    public class SimulatedUnits : IDisposable, IEnumerable<Unit>
    {
        public const string ConfigurationFile = "Template_all_features_enabled.xml";
        public const string ConfigurationFile2 = "ProtocolParams_StorageNotSupported.xml";
        public const string VideoFile = "Mpeg4Video.g64";

        #region Private Members
        /// <summary>
        /// Holds only the units started by CreateUnits. Units returned by the static CreateUnit
        /// overloads are never added here, so Dispose does not stop them.
        /// </summary>
        private readonly List<Unit> m_simulatedUnits = new List<Unit>();
        #endregion

        /// <summary>
        /// These static defaults are read only by the shortest CreateUnit overload. Changing them
        /// affects every later call made through it.
        /// </summary>
        public static int HttpPort = 80;
        public static int SecuredHttpPort = 443;
        public static int RtspPort = 8554;

        public bool IsDisposed { get; private set; }

        public Unit this[int index]
        {
            get { return m_simulatedUnits[index]; }
        }

        /// <summary>
        /// Returns null when no unit has the name, and the first match when several share it.
        /// </summary>
        public Unit this[string name]
        {
            get { return m_simulatedUnits.FirstOrDefault(unit => unit.Name == name); }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // A second call to Dispose returns here, so units are stopped only once.
            if (IsDisposed)
            {
                return;
            }
            if (disposing)
            {
                foreach (var unit in m_simulatedUnits)
                {
                    unit.Stop();
                }
                m_simulatedUnits.Clear();
            }
            IsDisposed = true;
        }
        #endregion

        /// <summary>
        /// Each shorter overload passes its arguments on and adds one default: the static ports
        /// here, then RTSP authentication off, then serial port 1024.
        /// </summary>
        public static Unit CreateUnit(string name, string configFile, string videoFile, string hostname)
        {
            return CreateUnit(name, configFile, videoFile, HttpPort, SecuredHttpPort, RtspPort, hostname);
        }
        public static Unit CreateUnit(string name, string configFile, string videoFile, int httpPort, int securedHttpPort, int rtspPort, string hostname)
        {
            return CreateUnit(name, configFile, videoFile, httpPort, securedHttpPort, rtspPort, false, hostname);
        }
        public static Unit CreateUnit(string name, string configFile, string videoFile, int httpPort, int securedHttpPort, int rtspPort, bool rtspAuthenticationRequired, string hostname)
        {
            return CreateUnit(name, configFile, videoFile, httpPort, securedHttpPort, rtspPort, 1024, rtspAuthenticationRequired, hostname);
        }
        public static Unit CreateUnit(string name, string configFile, string videoFile, int httpPort, int securedHttpPort, int rtspPort, int serialPort, bool rtspAuthenticationRequired, string hostname)
        {
            var config = new UnitConfig
            {
                GUID = Guid.NewGuid(),
                Name = name
            };
            // Takes the GUID's last group of 12 hex characters, so "…-0a1b2c3d4e5f" becomes
            // "0a-1b-2c-3d-4e-5f" on the next line.
            string mac = config.GUID.ToString().Substring(config.GUID.ToString().LastIndexOf("-", StringComparison.Ordinal) + 1);
            config.MAC = string.Format("{0}-{1}-{2}-{3}-{4}-{5}", mac.Substring(0, 2), mac.Substring(2, 2), mac.Substring(4, 2), mac.Substring(6, 2), mac.Substring(8, 2), mac.Substring(10, 2));
            config.Port = httpPort;
            config.SecuredPort = securedHttpPort;
            config.RtspPort = rtspPort;
            config.SerialPassTruStartPort = serialPort;
            config.UnitConfigFile = configFile;
            config.H264File = videoFile;
            config.Hostname = hostname;
            // The unit is initialized but not started, so the caller must call Start.
            var unit = new Unit(name, false);
            unit.Initialize(config);
            return unit;
        }

        public void CreateUnits(int unitCount)
        {
            CreateUnits(unitCount, ConfigurationFile, null);
        }

        public void CreateUnits(int unitCount, string configurationFile, string name = null)
        {
            // Each port search resumes from the port found for the previous unit rather than from
            // the start value.
            ushort httpListenerBeginningPort = 20554;
            ushort httpPort = 8080;
            ushort securedHttpport = 443;
            ushort serialPort = 30000;

            for (int i = 0; i < unitCount; i++)
            {
                httpListenerBeginningPort = GetFreePort(httpListenerBeginningPort);
                httpPort = GetFreePort(httpPort);
                securedHttpport = GetFreePort(securedHttpport);
                serialPort = GetFreePort(serialPort);

                string unitname;
                if (string.IsNullOrEmpty(name))
                {
                    unitname = string.Format("Simulated Unit: {0}", i);
                }
                else
                {
                    // A single unit takes the name as given. With several units, the index is
                    // appended, for example "Cam : 0" and "Cam : 1".
                    unitname = unitCount > 1 ? string.Format("{0} : {1}", name, i) : name;
                }

                string torontoUnitHostname = Dns.GetHostName();
                // httpListenerBeginningPort is passed in the rtspPort position, so the units' RTSP
                // ports are searched upward from 20554.
                Unit unit = CreateUnit(unitname, configurationFile, SimulatorHelper.GetApplicationPath() + VideoFile, httpPort, securedHttpport, httpListenerBeginningPort, serialPort, false, torontoUnitHostname);
                // The unit is started before it is added to the list, so a unit whose Start throws
                // is never listed and is not stopped by Dispose.
                unit.Start();
                
                m_simulatedUnits.Add(unit);
            }
        }

        ushort GetFreePort(ushort startingPort)
        {
            ushort portCandidate = startingPort;
            // The listener list is read once per call, so a port bound after this snapshot can
            // still be returned.
            IPEndPoint[] activeTcpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

            while (activeTcpListeners.Select(endPoint => endPoint.Port).Contains(portCandidate))
            {
                // Incrementing past 65535 wraps the ushort to 0 and keeps searching.
                portCandidate++;
                // Coming back to the start means every port is in use, and 0 is returned.
                if (portCandidate == startingPort)
                {
                    return 0;
                }
            }

            return portCandidate;
        }

        #region IEnumerable<Unit> Members

        /// <summary>
        /// Enumerates the live list, so calling CreateUnits or Dispose during the loop makes the
        /// List enumerator throw.
        /// </summary>
        public IEnumerator<Unit> GetEnumerator()
        {
            return m_simulatedUnits.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_simulatedUnits.GetEnumerator();
        }

        #endregion
    }
}
