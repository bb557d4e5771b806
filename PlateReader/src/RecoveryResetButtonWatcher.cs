/*
 * Polls a hardware reset button once a second on a timer thread and raises Triggered once per
 * press. Setting IsActive to true starts the timer and setting it to false stops it, and either
 * change clears the latched pressed flag. Each tick reads the button through
 * HalHelper.TryHalOperation and passes the reading to the pressed or released handler. Together
 * those handlers latch m_currentState, so a button held down fires only once until a tick sees it
 * released. Exceptions in a tick are written to the console instead of being thrown.
 */
using Lantedor.Sharp.Hal;
using Sharp.Hal.Emulator;
using System;
using System.Threading;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Watcher for the HAL reset button which does a periodic polling evaluation of the state.
    /// </summary>
    /// <example>
    /// using(var watcher = new RecoveryResetButtonWatcher())
    /// {
    ///     // Tells the instance to start monitoring.
    ///     watcher.IsActive = true;
    ///     watcher.Triggered += OnReleased;
    ///     
    ///     // Some work here.
    ///     
    ///     // Leaving the block releases resources.
    /// 
    /// }
    /// </example>
    public class RecoveryResetButtonWatcher : IRecoveryResetButtonWatcher, IDisposable
    {
        private readonly Timer m_timer;

        /// <summary>
        /// The latch is set by the tick that raises Triggered. It is cleared by the next tick that
        /// reads the button released, or by any change to IsActive.
        /// </summary>
        private bool m_currentState;

        private bool m_isActive;

        private bool m_disposed;

        /// <summary>
        /// The state of the instance (ON/OFF).
        /// Changing the value is going to start and stop the polling for reset button change.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return m_isActive;
            }
            set
            {
                if (m_isActive != value)
                {
                    m_isActive = value;
                    // Because the latch is cleared here, a button still held when monitoring is
                    // switched off and on again is reported again on the first tick.
                    m_currentState = false;

                    if (m_isActive)
                    {
                        StartMonitoring();
                    }
                    else
                    {
                        StopMonitoring();
                    }
                }
            }
        }

        /// <summary>
        /// Simple constructor.
        /// </summary>
        public RecoveryResetButtonWatcher()
        {
            // The timer is created with an infinite due time and period, so no tick runs until
            // IsActive is set. The instance is passed as the state for the static callback.
            m_timer = new Timer(ItsTimeToCheckResetButton, this, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Event raised when reset button change from OFF to ON.
        /// Must be a single point in time to prevent multiple state recovery executions.
        /// </summary>
        public event Action Triggered;

        /// <summary>
        /// To be called when reset button is released
        /// </summary>
        private void OnButtonReleased()
        {
            if (m_currentState)
            {
                m_currentState = false;
            }
        }

        /// <summary>
        /// To be called when reset button is pressed
        /// </summary>
        private void OnButtonTriggered()
        {
            // For example, readings of pressed, pressed, released, pressed raise Triggered on the
            // first and fourth ticks only. Inactive instances never raise it.
            if (IsActive && !m_currentState)
            {
                // Triggered the event only on a mid state.
                m_currentState = true;
                Triggered?.Invoke();
            }
        }

        /// <summary>
        /// The timed callback to poll the reset button.
        /// </summary>
        /// <param name="state">The state (the instance).</param>
        private static void ItsTimeToCheckResetButton(object state)
        {
            try
            {
                var watcher = (RecoveryResetButtonWatcher)state;
                // Checked again because a tick that is already queued can still run after IsActive
                // has been cleared.
                if (watcher.IsActive)
                {
                    HalHelper.TryHalOperation(
                        client =>
                        {
                            if (client.GetButtonStatus())
                            {
                                watcher.OnButtonTriggered();
                            }
                            else
                            {
                                watcher.OnButtonReleased();
                            }
                        }, "Probing Reset button", "Plate Reader");
                }
            }
            catch (Exception ex)
            {
                // This gets called in a background thread where we don't have a log and we don't really want to kill the service
                // by letting this exception bubble up.
                Console.WriteLine(ex);
            }
        }

        private void StartMonitoring()
        {
            // A due time of 0 probes the button at once, and after that it is probed every 1000
            // ms.
            m_timer.Change(0, 1000);
        }

        private void StopMonitoring()
        {
            m_timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Free resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the instance according to state.
        /// </summary>
        /// <param name="disposing">True if a manual dispose.</param>
        private void Dispose(bool disposing)
        {
            // Calls after the first do nothing, so disposing twice, or disposing and then
            // finalizing, releases the timer only once.
            if (m_disposed)
            {
                return;
            }
            
            m_timer?.Dispose();
            m_disposed = true;
        }

        ~RecoveryResetButtonWatcher()
        {
            Dispose(false);
        }
    }
}
