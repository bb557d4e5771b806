using System;
using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    /// <summary>   Gpio setting and viewing controller. </summary>
    public class GpioController : Controller,IGpioController
    {
        /// <summary>   Event queue for all listeners interested in StateChanged events. </summary>
        public event EventHandler StateChanged;

        /// <summary>   Gets the state of the io. </summary>
        public IoState GetState(IoType io)
        {
            var response = Get(new GpioGetMessage(io));
            var reply = new GpioGetReply(response);
            return reply.State;
        }

        /// <summary>   Raises the StateChanged event. </summary>
        protected virtual void OnStateChanged(EventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }

        /// <summary>   Sets the state. </summary>
        /// <param name="io">   IO. </param>
        /// <param name="state">    The state. </param>
        public void SetState(IoType io, IoState state)
        {
            Set(new GpioSetMessage(io, state));
        }

        /// <summary>   Sets a trigger output. </summary>
        public void SetTriggerOutput(IoType io, IoTriggerState state)
        {
            Set(new GpioSetTriggerOutMessage(io, state));
        }

        /// <summary>   Gets the trigger output. </summary>
        public IoTriggerState GetTriggerOutput(IoType io)
        {
            var response = Get(new GpioGetTriggerOutMessage(io));
            var reply = new GpioGetTriggerOutReply(response);
            return reply.State;
        }

    }
}
