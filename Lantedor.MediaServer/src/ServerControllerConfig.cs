using System.Net;

namespace Lantedor.MediaServer
{
    /// <summary>
    /// Encapsulate all parameters necessary to configure the rtsp server.
    /// </summary>
    public class ServerControllerConfig
    {
        #region Fields

        protected int m_Port;
        protected string _userName;
        protected string _password;
        protected IPAddress m_LocalHost;
        protected IPAddress m_LocalHostv6;

        #endregion //Fields

        #region Properties

        /// <summary>
        /// Gets the port.
        /// </summary>
        public int Port
        {
            get { return m_Port; }
            protected set { m_Port = value; }
        }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            protected set { _userName = value; }
        }
        /// <summary>
        /// Gets the password to allow a connection.
        /// </summary>
        public string Password
        {
            get { return _password; }
            protected set { _password = value; }
        }

        /// <summary>
        /// Gets the local host.
        /// </summary>
        public IPAddress LocalHost
        {
            get { return m_LocalHost; }
            protected set { m_LocalHost = value; }
        }

        public IPAddress LocalHostv6
        {
            get { return m_LocalHostv6; }
            protected set { m_LocalHostv6 = value; }
        }
        #endregion //Properties

        #region Methods

        /// <summary>
        ///  Constructor
        /// </summary>
        public ServerControllerConfig(int pPort, string pUsername, string pPassword, IPAddress pLocalHostv4, IPAddress pLocalHostv6)
        {
            Port = pPort;
            UserName = pUsername;
            Password = pPassword;
            LocalHost = pLocalHostv4;
            LocalHostv6 = pLocalHostv6;
        }

        #endregion //Methods
    }
}
