using System.Collections.Generic;
using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class IlluminatorController : Controller
    {
        /// <summary>   Gets the state of the illuminator. </summary>
        public IlluminatorState GetState(IlluminatorType type)
        {
            var response = Get(new GetIlluminatorStateMessage(type));
            var reply = new GetIlluminatorStateReply(response);
            return reply.State;
        }

        /// <summary>   Sets the state. </summary>
        /// <param name="type">   Illuminator type. </param>
        /// <param name="state">  New illuminator state. </param>
        public void SetState(IlluminatorType type, IlluminatorState state)
        {
            Set(new SetIlluminatorStateMessage(type, state));
        }

        /// <summary>   Gets the status flags. </summary>
        public IlluminatorStatusFlags GetStatusFlags()
        {
            var response = Get(new GetIlluminatorStatusMessage());
            var reply = new GetIlluminatorStatusReply(response);
            return reply.StatusFlags;
        }

        /// <summary>   Sets the expected frame rate. </summary>
        /// <param name="frameRate">    The frame rate. </param>
        public void SetExpectedFrameRate(IlluminatorFrameRate frameRate)
        {
            Set(new SetExpectedFrameRateMessage(frameRate));
        }

        /// <summary>   Gets the expected frame rate. </summary>
        public IlluminatorFrameRate GetExpectedFrameRate()
        {
            var response = Get(new GetExpectedFrameRateMessage());
            var reply = new GetExpectedFrameRateReply(response);
            return reply.FrameRate;
        }

        /// <summary>   Dictionary which maps the frame rate to number of frames per second. </summary>
        public Dictionary<IlluminatorFrameRate, double> DictFrameRate = new Dictionary<IlluminatorFrameRate, double>()
        {
            {IlluminatorFrameRate.FrameRate30Hz,30},
            {IlluminatorFrameRate.FrameRate25Hz,25},
            {IlluminatorFrameRate.FrameRate22_5Hz,22.5}
        };

        /// <summary>   Gets the illumination identifier. </summary>
        public IllumId GetIllumId()
        {
            var response = Get(new GetIllumIdMessage());
            var reply = new GetIllumIdReply(response);
            return reply.IllumId;
        }

        /// <summary>   Gets the Illuminator Pulse Duration Max </summary>
        public short GetIlluminatorPulseDurationMax()
        {
            var response = Get(new GetIlluminatorPulseDurationMaxMessage());
            var reply = new GetIlluminatorPulseDurationMaxReply(response);
            return reply.DurationMax;
        }

        /// <summary>   Gets the Illuminator Consecutive Pulses Maximum Duration Max </summary>
        public short GetIlluminatorConsecutivePulsesSumDurationsMax()
        {
            var response = Get(new GetIlluminatorConsecutivePulsesSumDurationsMaxMessage());
            var reply = new GetIlluminatorConsecutivePulsesSumDurationsMaxReply(response);
            return reply.SumDurationsMax;
        }

    }
}
