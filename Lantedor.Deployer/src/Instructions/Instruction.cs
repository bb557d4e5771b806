/*
 * Base of every deployment step: subclasses supply text and type, and Execute reports success,
 * while only subclasses can set ExceptionThrown.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal abstract class Instruction
    {
        #region Properties

        public abstract string ActionText { get; }

        public abstract InstructionType Type { get; }

        public bool ExecuteIfError { get; set; }

        public Exception ExceptionThrown { get; protected set; }

        public bool IsRecovery { get; set; }
        #endregion

        #region Abstract Methods

        public abstract bool Execute(ContextState state);

        #endregion
    }
}
