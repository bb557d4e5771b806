namespace Lantedor.Deployer
{
    using System;
    using System.IO;
    using Lantedor.Deployer.Enumerations;
    using Lantedor.Deployer.Runtime;

    /// <summary>
    /// A Singleton class to handle the status file that will be written when the process is done
    /// </summary>
    internal sealed class StatusManager
    {
        private readonly string m_statusFile;
        private static StatusManager s_instance;

        public string Path
        {

            get
            {
                return m_statusFile;
            }
        }
        ///<summary>
        /// Get the unique instance of the class StatusManager
        ///</summary>
        public static StatusManager Instance
        {
            get
            {
                if (s_instance == null)
                {
                    throw new InvalidOperationException("Instance has not been Initialized");
                }
                return s_instance;
            }
        }
        
        /// <summary>
        /// Hidden constructor to avoid instantiation outside of <see cref="Instance"/> property
        /// </summary>
        /// <param name="statusFile">Path of the status file that is writen at end of process</param>
        private StatusManager(string statusFile)
        {
            m_statusFile = statusFile;
        }

        /// <summary>
        /// Initialize the StatusManager instance, has to be called at the start of the process
        /// </summary>
        /// <param name="contextState">The initial <see cref="ContextState"/> that was loaded</param>
        public static void Initialize(ContextState contextState)
        {
            if(s_instance != null)
            {
                return;
            }
            s_instance = new StatusManager((string)contextState[KnownState.StatusFilePath]);
        }

        /// <summary>
        /// Writes the error file at the end of the process
        /// </summary>
        public void WriteError()
        {
            using (StreamWriter outputFile = new StreamWriter(m_statusFile))
            {
                outputFile.WriteLine("ERROR");
            }
        }
        
        /// <summary>
        /// Writes the Ok file at the end of the process
        /// </summary>  
        public void WriteSuccess()
        {
            using (StreamWriter outputFile = new StreamWriter(m_statusFile))
            {
                outputFile.WriteLine("OK");
            }
        }
    }
}
