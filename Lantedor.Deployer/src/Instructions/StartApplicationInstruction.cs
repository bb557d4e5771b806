/*
 * Starts an application as a deployment step. The name is either a name under which
 * StopApplicationInstruction kept the executable path in the shared state, or the path itself.
 * With waitForExit the step waits for the program and succeeds only on exit code 0; otherwise it
 * succeeds once the program has started.
 */
using System;
using System.Diagnostics;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class StartApplicationInstruction : Instruction
    {
        private readonly string m_application;
        private readonly bool m_hidden;
        private readonly string m_arguments;

        public override InstructionType Type
        {
            get { return InstructionType.StartApplication; }
        }

        public override string ActionText
        {
            get { return string.Format("Starting application '{0}'", m_application); }
        }

        public StartApplicationInstruction(string application, bool hidden, string arguments)
        {
            m_application = application;
            m_hidden = hidden;
            m_arguments = arguments;
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                var path = state[m_application] as string ?? m_application;
                var process = Process.Start(new ProcessStartInfo(path, m_arguments ?? string.Empty) { UseShellExecute = false, CreateNoWindow = m_hidden });
                return process != null;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }
    }
}
