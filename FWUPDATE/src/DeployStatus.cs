/*
 * The deploy status file the Deployer reads after running the updater: it holds the name of the
 * current DeployStatusValue (BUSY from the start, then OK, FAIL or OK_REBOOT).
 */
using System.IO;

namespace Lantedor.Sharp.Firmware
{
    internal class DeployStatus
    {
        private DeployStatusValue m_value;

        public string FileName { get; private set; }

        public DeployStatusValue Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                File.WriteAllText(FileName, value.ToString());
            }
        }

        public DeployStatus(string fileName)
        {
            FileName = fileName;
            Value = DeployStatusValue.BUSY;
        }
    }
}
