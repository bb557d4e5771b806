/*
 * Loads the installation path, status file, web update URL and current directory into one
 * ContextState, then maps the upgrade type text to an enum. Run passes that state to
 * InstructionSetBuilder and hands the resulting set to an Executioner. AddProcessToKill must be
 * called before Run for the test types that stop and restart a process. BusyTest reads
 * ProcessIdToKill without checking that it is present.
 */
using System;
using System.IO;
using System.Security.Principal;
using Lantedor.Deployer.Builder;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer
{
    /// <summary>
    /// Main DeployerApp.
    /// </summary>
    internal sealed class DeployerApp
    {
        private readonly UpgradeType m_upgradeType;
        /// <summary>
        /// This shared state is read by the builder and by every instruction's Execute.
        /// </summary>
        private readonly ContextState m_state;

        #region Constructors

        public DeployerApp(string installationPath, string statusFile, string upgradeType, string webUpdateUrl)
        {
            m_state = new ContextState();
            // The current directory at construction is used as the source folder for packages and
            // for FWUPDATE.EXE.
            m_state[KnownState.WorkingDirectory] = Directory.GetCurrentDirectory();
            m_state[KnownState.InstallationPath] = installationPath;
            m_state[KnownState.StatusFilePath] = statusFile;
            m_state[KnownState.WebUpdateUrl] = webUpdateUrl;
            // Unknown text throws NotSupportedException here, before StatusManager is initialized.
            m_upgradeType = ConvertToUpgradeType(upgradeType);

            // Run's catch block depends on this initialization through StatusManager.Instance.
            StatusManager.Initialize(m_state);
        }

        #endregion //Constructors

        #region Public Methods

        public void AddProcessToKill(string processId)
        {
            // With no id, ProcessIdToKill stays unset, and the success and failure test builders
            // then add no stop or start steps.
            if (string.IsNullOrEmpty(processId))
            {
                return;
            }

            // int.Parse uses the current culture and throws on non-numeric or out-of-range text:
            // "1234" is stored as 1234.
            m_state[KnownState.ProcessIdToKill] = int.Parse(processId);
        }

        public void Run()
        {
            try
            {
                Logger.WriteLine("---------------------- {0} ---------------------", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Logger.WriteLine("Starting Deployer for '{0}' type.", m_upgradeType.ToString());

                // Build throws NotImplementedException for a type it has no case for, and the
                // catch below handles it.
                var instructions = InstructionSetBuilder.Build(m_upgradeType, m_state);
                var exec = new Executioner();

                exec.Execute(instructions, m_state);
            }
            catch (Exception ex)
            {
                // Any failure while building or executing is logged and written to the status file
                // but not rethrown, so Run always returns normally.
                Logger.WriteException(ex);
                StatusManager.Instance.WriteError();
            }
            finally
            {
                Logger.WriteLine("Ending Deployer for '{0}' type.", m_upgradeType.ToString());
            }
        }

        #endregion //Public Methods

        #region Private Methods

        private static UpgradeType ConvertToUpgradeType(string upgradeType)
        {
            // Matching ignores case, so "sharpos" gives UpgradeOfSharpOS, while null or unknown
            // text falls through to the exception.
            if (string.Equals(upgradeType, "SharpOS", StringComparison.InvariantCultureIgnoreCase))
            {
                return UpgradeType.UpgradeOfSharpOS;
            }

            if (string.Equals(upgradeType, "UpdaterService", StringComparison.InvariantCultureIgnoreCase))
            {
                return UpgradeType.UpgradeOfUpdaterService;
            }

            if (string.Equals(upgradeType, "SharpFirmware", StringComparison.InvariantCultureIgnoreCase))
            {
                return UpgradeType.UpgradeOfSharpFirmware;
            }

            if (string.Equals(upgradeType, "SuccessfulTest", StringComparison.InvariantCultureIgnoreCase))
            {
                return UpgradeType.UpgradeSuccessfulTest;
            }

            if (string.Equals(upgradeType, "FailureTest", StringComparison.InvariantCultureIgnoreCase))
            {
                return UpgradeType.UpgradeFailureTest;
            }

            if (string.Equals(upgradeType, "SuccessfulTestWithoutInterruption", StringComparison.InvariantCultureIgnoreCase))
            {
                return UpgradeType.UpgradeSuccessfulTestWithoutInterruption;
            }

            if (string.Equals(upgradeType, "FailureTestWithoutInterruption", StringComparison.InvariantCultureIgnoreCase))
            {
                return UpgradeType.UpgradeFailureTestWithoutInterruption;
            }

            if (string.Equals(upgradeType, "BusyTest", StringComparison.InvariantCultureIgnoreCase))
            {
                return UpgradeType.UpgradeBusyTest;
            }

            throw new NotSupportedException(string.Format("Upgrade of {0} is not supported.", upgradeType));
        }

        #endregion //Private Methods
    }
}
