/*
 * Event data that carries the stream command behind a stream request, together with a parameter
 * list.
 */
#region -------------------------------- USING DIRECTIVES ---------------------

using System;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;

#endregion -------------------------------- USING DIRECTIVES ---------------------

namespace Lantedor.UnitSimulator.Entity
{
    public class RequestForStreamEventArgs : EventArgs
    {
        #region ~ Constructors ~

        /// <summary>
        /// The command can only be set here; nothing outside the class can change it afterwards.
        /// </summary>
        public RequestForStreamEventArgs(StreamCommand streamCommand)
        {
            Command = streamCommand;
        }

        #endregion ~ Constructors ~

        #region ~ Properties ~

        public StreamCommand Command { get; private set; }
        public ParameterPairList Parameters { get; private set; }

        #endregion ~ Properties ~
    }
}
