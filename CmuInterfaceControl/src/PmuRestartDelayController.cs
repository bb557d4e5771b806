using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    /// <summary>
    /// Provides access to PMU Restart delay functions
    /// </summary>
    public class PmuRestartDelayController : Controller
    {
        /// <summary>
        /// Sets the restart delay for when the PMU should restart.
        /// </summary>
        /// <param name="delay">New restart delay.</param>
        public void SetRestartDelay(PmuRestartDelay delay)
        {
            Set(new PmuSetRestartDelayMessage(delay));
        }
    }
}
