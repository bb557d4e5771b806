/*
 * Stops one named Windows service as a deployment step, and can first clear the service's
 * failure-recovery actions by running sc.exe through PowerShell. Execute returns true when the
 * service is already stopped, when it reaches Stopped within 30 seconds, or when no service with
 * that name exists. Any other exception is stored in ExceptionThrown and the step returns false.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class StopServiceInstruction : Instruction
    {
        private readonly bool m_resetRecoveryOptions;
        private readonly string m_serviceName;

        public override InstructionType Type
        {
            get { return InstructionType.StopService; }
        }

        public override string ActionText
        {
            get { return string.Format("Stopping '{0}' service", m_serviceName); }
        }

        public StopServiceInstruction(string serviceName, bool resetRecoveryOptions)
        {
            m_serviceName = serviceName;
            m_resetRecoveryOptions = resetRecoveryOptions;
        }

        public override bool Execute(ContextState state)
        {
            ServiceController ctrl = null;
            try
            {
                ctrl = new ServiceController(m_serviceName);
                if (m_resetRecoveryOptions)
                {
                    // The script only touches a service whose name equals m_serviceName and whose
                    // start mode is Auto, and sets a reset period of 86400 seconds with no
                    // recovery actions. Single quotes in the name are doubled so they stay inside
                    // the PowerShell single-quoted string.
                    var args = string.Format(@"-nologo -noprofile -command "" & {{ $services = Get-WMIObject win32_service | ? {{$_.name -eq '{0}' -and $_.startmode -eq 'Auto'}}; foreach ($service in $services){{ sc.exe failure $service.name reset= 86400 actions= none/5000}} }}""", m_serviceName.Replace("'", "''"));
                    var output = string.Empty;
                    // A failing script only records ExceptionThrown; the stop below still runs and
                    // decides the result.
                    if (!ExecutePowershellCommand.Run(args, out output))
                    {
                        ExceptionThrown = new Exception("Failed to run PowerShell script to stop service '" + m_serviceName + "': " + output);
                    }
                }

                // Service already stopped!
                if (ctrl.Status == ServiceControllerStatus.Stopped)
                {
                    return true;
                }

                ctrl.Stop();
                // If the service is not Stopped after 30 seconds, WaitForStatus throws, and the
                // general catch below turns that into false.
                ctrl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                return ctrl.Status == ServiceControllerStatus.Stopped;
            }
            catch (InvalidOperationException ex) when ((ex.InnerException as Win32Exception)?.NativeErrorCode == 1060)
            {
                // ServiceController raises this when no service with that name exists
                // (ERROR_SERVICE_DOES_NOT_EXIST), and the step counts that as already stopped.
                return true;
            }
            catch (Exception ex)
            {
                // If the PowerShell step already recorded a failure, its message is kept and this
                // exception becomes the inner exception.
                if (ExceptionThrown == null)
                {
                    ExceptionThrown = ex;
                }
                else
                {
                    ExceptionThrown = new Exception(ExceptionThrown.Message, ex);
                }
            }
            finally
            {
                if (ctrl != null)
                {
                    ctrl.Dispose();
                }
            }

            return false;
        }
    }
}
