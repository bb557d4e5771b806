/*
 * Sets and reads the LED state and the message text configured for each LED state, as Set/Get
 * message pairs.
 */
using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class LedController : Controller
    {
        public void SetMessage(LedState state, string message)
        {
            // The text is stored against the given state; GetMessage reads it back for the same
            // state.
            Set(new LedSetConfigMessage(state, message));
        }

        public string GetMessage(LedState state)
        {
            var response = Get(new LedGetConfigMessage(state));
            var reply = new LedGetConfigReply(response);
            return reply.Message;
        }

        /// <summary>   Sets the state. </summary>
        /// <param name="state">    The state. </param>
        public void SetState(LedState state)
        {
            Set(new LedSetStateMessage(state));
        }

        /// <summary>   Gets the state. </summary>
        public LedState GetState()
        {
            var response = Get(new LedGetStateMessage());
            var reply = new LedGetStateReplyMessage(response);
            return reply.State;
        }

    }
}
