/*
 * Starts one named Windows service as a deployment step and then sets its failure-recovery
 * actions with sc.exe when recovery instructions are given. The step succeeds when the service
 * is running within 30 seconds (already running counts) and the recovery actions were set.
 */
using System;
using System.ServiceProcess;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class StartServiceInstruction : Instruction
    {
        private readonly string m_serviceName;
        private readonly RecoveryInstructions m_recoveryInstructions;

        public override InstructionType Type
        {
            get { return InstructionType.StartService; }
        }

        public override string ActionText
        {
            get { return string.Format("Starting '{0}' service", m_serviceName); }
        }

        public StartServiceInstruction(string serviceName, RecoveryInstructions recoveryInstructions)
        {
            m_serviceName = serviceName;
            m_recoveryInstructions = recoveryInstructions;
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                var ctrl = new ServiceController(m_serviceName);
                if (ctrl.Status != ServiceControllerStatus.Running)
                {
                    ctrl.Start();
                    ctrl.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }

                if (m_recoveryInstructions != null)
                {
                    string output;
                    if (!ExecuteCommand.Run("sc.exe", m_recoveryInstructions.ToScArguments(m_serviceName), out output))
                    {
                        ExceptionThrown = new Exception("Failed to set the recovery options of service '" + m_serviceName + "': " + output);
                        return false;
                    }
                }

                return ctrl.Status == ServiceControllerStatus.Running;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }
    }
}
