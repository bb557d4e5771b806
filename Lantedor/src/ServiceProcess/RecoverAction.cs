using System.Collections.Generic;

namespace Lantedor.ServiceProcess
{
    /// <summary>
    /// List of recovering action upon failure
    /// </summary>
    public enum RecoverAction
    {
        /// <summary>
        /// Take no action
        /// </summary>
        None = default(int),

        
        /// <summary>
        /// Restart the service
        /// </summary>
        Restart = 1,


        /// <summary>
        /// Reboot the computer
        /// </summary>
        Reboot = 2,


        /// <summary>
        /// Run custom program which path is given in the Recover module
        /// </summary>
        RunCommand = 3,
    }
}
