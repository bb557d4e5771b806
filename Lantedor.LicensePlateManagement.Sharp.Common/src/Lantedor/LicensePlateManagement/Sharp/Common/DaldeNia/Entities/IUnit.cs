/*
 * Device unit as seen through the protocol: its name, pins, video inputs and stream lists,
 * text-based parameter get and set, and commands that return an IEventStream for streamed replies.
 */
using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Commands;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Streaming;
using Sharp.General;

namespace Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities
{
    public interface IUnit : IDisposable
    {
        //// Properties
        
        ////-----------------------------
        string Name { get; }

        bool IsIts { get; }

        IList<IInputPin> InputPins { get; }

        IList<IOutputPin> OutputPins { get; }

        IList<IVideoInput> VideoInputs { get; }

        /// <summary>
        /// The MJPEG list has a setter, while the RTSP list is read-only.
        /// </summary>
        IList<string> MjpegVideoStreams { get; set; }

        IList<string> RtspVideoStreams { get; }

        //// Methods
        ////-----------------------------

        string GetParameterValues(IEnumerable<string> parameterList);

        string SetParameterValues(ParameterPairList parameterList);

        IEventStream HandleCommand(EventStreamCommand command);
    }
}
