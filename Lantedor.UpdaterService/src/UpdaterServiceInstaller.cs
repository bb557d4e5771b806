/*
 * Registers the updater as an automatically started local-system Windows service, with
 * restart-on-failure actions and an Application event log source.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Lantedor.Updater
{
    /// <summary>
    /// Installer for the updater service
    /// </summary>
    [RunInstaller(true)]
    public class UpdaterServiceInstaller : Installer
    {
        internal const string ServiceName = "LantedorUpdater";

        #region Constructor

        /// <summary>
        /// Constructor used to create the installers
        /// </summary>
        public UpdaterServiceInstaller()
        {
            InitializeComponent();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Installers run in array order during install, so the process installer comes before the
        /// service installer it hosts.
        /// </summary>
        private void InitializeComponent()
        {
            var recoveryInfo = new ServiceInstallerWithRecovery
                                              {
                                                  DisplayName = "Lantedor Updater Service",
                                                  Description = "Interacts with Security Center and manages updates of Sharps' and Patroller's applications."
                                              };
            recoveryInfo.FailureActions.Add(new FailureAction(RecoverAction.Restart, 10000));
            recoveryInfo.FailureActions.Add(new FailureAction(RecoverAction.Restart, 10000));
            recoveryInfo.FailureActions.Add(new FailureAction(RecoverAction.Restart, 10000));

            var process = new ServiceProcessInstaller
                                  {
                                      Account = ServiceAccount.LocalSystem,
                                      Password = null,
                                      Username = null
                                  };

            recoveryInfo.ServiceName = ServiceName;
            recoveryInfo.StartType = ServiceStartMode.Automatic;

            var eventLogInstaller = new System.Diagnostics.EventLogInstaller
                                        {
                                            Source = "Lantedor Updater",
                                            Log = "Application"
                                        };

            Installers.AddRange(new Installer[] { process, recoveryInfo, eventLogInstaller });
        }

        #endregion

    }
}
