/*
 * Replaces one installed file with the copy shipped beside the deployer. Both paths join the
 * same relative path: one to InstallationPath from the shared state, the other to the deployer's
 * ApplicationBase. The installed file is first kept as "<file>.old".
 */
using System;
using System.IO;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class ReplaceFileInstruction : Instruction
    {
        private readonly string m_relativeFilePath;

        public override InstructionType Type
        {
            get { return InstructionType.ReplaceFile; }
        }

        public override string ActionText
        {
            get { return string.Format("Replacing file {0}", m_relativeFilePath); }
        }

        public ReplaceFileInstruction(string relativeFilePath)
        {
            m_relativeFilePath = relativeFilePath;
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                var newFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, m_relativeFilePath);
                var currentFile = Path.Combine((string)state[KnownState.InstallationPath], m_relativeFilePath);

                if (File.Exists(currentFile))
                {
                    File.Copy(currentFile, currentFile + ".old", true);
                }

                File.Copy(newFile, currentFile, true);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }
    }
}
