/*
 * Holds the settings of one simulated unit as plain get/set properties with no checks: a Guid,
 * MAC, name, hostname, several port numbers, a flag and two further strings. XmlRoot names the
 * root element UnitConfig for XmlSerializer, which writes each public read-write property as a
 * child element, and Serializable also allows runtime serialization of the private fields.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;

namespace Lantedor.UnitSimulator
{
    [Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    [XmlRoot("UnitConfig")]
    [Serializable]
    public class UnitConfig
    {
        /// <summary>
        /// Backing fields only; the properties add no checks, so any value, including a negative
        /// port, is stored as given.
        /// </summary>
        private Guid m_guid;
        private string m_MAC;
        private string m_name;
        private int m_port;
        private int m_securedPort;
        private int m_RtspPort;
        private int m_ovReadyPort;
        private bool m_ovReadySupported;
        private int m_serialPTPort;
        private string m_UnitConfigFile;
        private string m_hostname;

        public Guid GUID
        {
            get { return m_guid; }
            set { m_guid = value; }
        }

        /// <summary>
        /// The only auto-property, so it has no named backing field; XML output treats it like the
        /// others.
        /// </summary>
        public string H264File { get; set; }

        public string MAC
        {
            get { return m_MAC; }
            set { m_MAC = value; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int Port
        {
            get { return m_port; }
            set { m_port = value; }
        }

        public int SecuredPort
        {
            get { return m_securedPort; }
            set { m_securedPort = value; }
        }

        public int RtspPort
        {
            get { return m_RtspPort; }
            set { m_RtspPort = value; }
        }

        public int OVReadyPort
        {
            get { return m_ovReadyPort; }
            set { m_ovReadyPort = value; }
        }

        public bool OVReadySupported
        {
            get { return m_ovReadySupported; }
            set { m_ovReadySupported = value; }
        }

        public int SerialPassTruStartPort
        {
            get { return m_serialPTPort; }
            set { m_serialPTPort = value; }
        }

        public string UnitConfigFile
        {
            get { return m_UnitConfigFile; }
            set { m_UnitConfigFile = value; }
        }

        public string Hostname
        {
            get { return m_hostname; }
            set { m_hostname = value; }
        }
    }
}
