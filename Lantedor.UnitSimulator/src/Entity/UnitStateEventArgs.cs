/*
 * Event data that reports whether the unit is started and connected, and which HTTP port it uses.
 */
#region -------------------------------- USING DIRECTIVES ---------------------

using System;

#endregion -------------------------------- USING DIRECTIVES ---------------------

namespace Lantedor.UnitSimulator.Entity
{
    public class UnitStateEventArgs : EventArgs
    {
        #region ~ Fields ~

        /// <summary>
        /// These are public mutable fields, not properties, so any receiver can change them.
        /// </summary>
        public bool Connected;
        /// <summary>
        /// The port is kept as a string, just as the constructor receives it.
        /// </summary>
        public string HttpPort;
        public bool Started;

        #endregion ~ Fields ~

        #region ~ Constructors ~

        public UnitStateEventArgs(string port, bool started, bool connected)
        {
            Started = started;
            HttpPort = port;
            Connected = connected;
        }

        #endregion ~ Constructors ~
    }
}
