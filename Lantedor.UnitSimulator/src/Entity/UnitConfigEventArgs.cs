/*
 * Event data that carries a parameter command for unit configuration.
 */
#region -------------------------------- USING DIRECTIVES ---------------------

using System;
using Lantedor.UnitSimulator.Http.Commands;

#endregion -------------------------------- USING DIRECTIVES ---------------------

namespace Lantedor.UnitSimulator.Entity
{
    public class UnitConfigEventArgs : EventArgs
    {
        #region ~ Constructors ~

        public UnitConfigEventArgs(ParamCommand command)
        {
            Command = command;
        }

        #endregion ~ Constructors ~
        #region ~ Properties ~

        /// <summary>
        /// Only the constructor sets this, so it keeps the command it was given.
        /// </summary>
        public ParamCommand Command { get; private set; }

        #endregion ~ Properties ~
    }
}
