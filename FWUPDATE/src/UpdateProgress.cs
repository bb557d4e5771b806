/*
 * Tracks the update session in the progress file beside the updater: the number of tries so far
 * (the first try is #1). A new session starts the file again; CleanUp deletes it once the update
 * succeeded.
 */
using System.Globalization;
using System.IO;

namespace Lantedor.Sharp.Firmware
{
    internal class UpdateProgress
    {
        private readonly string m_fileName;

        public uint TotalTries { get; private set; }

        public UpdateProgress(string fileName)
        {
            m_fileName = fileName;
            TotalTries = 1;
            Save();
        }

        public void IncrementTotalTries()
        {
            TotalTries++;
            Save();
        }

        public void CleanUp()
        {
            File.Delete(m_fileName);
        }

        private void Save()
        {
            File.WriteAllText(m_fileName, TotalTries.ToString(CultureInfo.InvariantCulture));
        }
    }
}
