/*
 * A service installer that also gives the service its failure-recovery actions: once the
 * installation is committed, the actions (restart after a delay ...) are set with sc.exe failure.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace Lantedor.Updater
{
    public class ServiceInstallerWithRecovery : ServiceInstaller
    {
        public ServiceInstallerWithRecovery()
        {
            FailureActions = new List<FailureAction>();
        }

        public List<FailureAction> FailureActions { get; private set; }

        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);
            if (FailureActions.Count == 0)
            {
                return;
            }

            var actions = string.Join("/", FailureActions.Select(a => (a.Type == RecoverAction.Restart ? "restart" : "\"\"") + "/" + a.Delay));
            using (var process = Process.Start(new ProcessStartInfo("sc.exe", string.Format("failure \"{0}\" reset= 86400 actions= {1}", ServiceName, actions)) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
            }
        }
    }
}
