/*
 * Stops a running application (by process id) as a deployment step. The executable path is kept
 * in the shared state under the given name, so that a later StartApplicationInstruction with the
 * same name starts the same program again. A process that is already gone counts as stopped.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class StopApplicationInstruction : Instruction
    {
        private readonly int m_processId;
        private readonly string m_applicationName;

        public override InstructionType Type
        {
            get { return InstructionType.StopApplication; }
        }

        public override string ActionText
        {
            get { return string.Format("Stopping application '{0}'", m_applicationName); }
        }

        public StopApplicationInstruction(int processId, string applicationName)
        {
            m_processId = processId;
            m_applicationName = applicationName;
        }

        public override bool Execute(ContextState state)
        {
            Process process;
            try
            {
                process = Process.GetProcessById(m_processId);
            }
            catch (ArgumentException)
            {
                return true;
            }

            try
            {
                state[m_applicationName] = process.MainModule.FileName;
                process.Kill();
                return WaitUntilGone(m_processId, TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }

        /// <summary>
        /// Polls for the process to be gone: WaitForExit can only wait for a process this one started.
        /// </summary>
        private static bool WaitUntilGone(int processId, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                try
                {
                    if (Process.GetProcessById(processId).HasExited)
                    {
                        return true;
                    }
                }
                catch (ArgumentException)
                {
                    return true;
                }

                Thread.Sleep(100);
            }

            return false;
        }
    }
}
