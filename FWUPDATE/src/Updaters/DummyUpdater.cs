using System.Collections.Generic;

namespace Lantedor.Sharp.Firmware.Updaters
{
    internal class DummyUpdater : IComponentUpdater
    {
        private readonly string m_name;
        private ILogStream m_logStream;

        private void Log(string message)
        {
            m_logStream.WriteLine(message);
        }

        private void Log(string format, params object[] args)
        {
            m_logStream.WriteLine(string.Format(format, args));
        }

        public DummyUpdater()
        {
            // Default name used when none is passed.
            m_name = "Dummy Example Updater";
        }

        public DummyUpdater(string name)
        {
            m_name = name;
        }

        public string Name => m_name;

        public ILogStream LogStream { get => m_logStream; set => m_logStream = value; }

        public string InstalledVersion => "1.0.0.0";

        public string AvailableVersion => "2.0.0.0";

        public UpdateStatus CurrentStatus => UpdateStatus.SafeUpdatePossible;

        public InputParameters InputParameter { get; set; }

        public void RefreshState()
        {
            // Nothing to do
        }

        /// <summary>
        /// Always fails without asking for a reboot, even though CurrentStatus always reports
        /// SafeUpdatePossible.
        /// </summary>
        public bool PerformUpdate(bool interactiveMode, out bool rebootRequired)
        {
            rebootRequired = false;
            return false;
        }

        public List<NodeVersion> ListAvailableFileVersions()
        {
            return new List<NodeVersion>();
        }

        public void RefreshState(bool forceUpdate)
        {
            // Nothing to do
        }
    }
}
