/*
 * Event data that carries the stream command of a stream that has been requested.
 */
#region -------------------------------- USING DIRECTIVES ---------------------

using System;
using Lantedor.UnitSimulator.Http.Commands;

#endregion -------------------------------- USING DIRECTIVES ---------------------

namespace Lantedor.UnitSimulator.Entity
{
    public class StreamRequestedEventArgs : EventArgs
    {
        #region ~ Constructors ~

        public StreamRequestedEventArgs(StreamCommand videoCommand)
        {
            Command = videoCommand;
        }

        #endregion ~ Constructors ~

        #region ~ Properties ~

        /// <summary>
        /// This setter is public, so a handler can replace the command after the event is raised.
        /// </summary>
        public StreamCommand Command { get; set; }

        #endregion ~ Properties ~
    }
}
