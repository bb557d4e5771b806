/*
 * Keeps a cached copy of the camera's auxiliary input pin states by reading them from a HAL client
 * on a self-rescheduling thread pool timer, and raises InputPinStateChanged with a 1-based pin
 * number for each pin whose value differs from the cache. The constructor connects, sizes the
 * cache from the number of input names, and runs the first poll, which also arms the timer; each
 * poll then schedules the next one. A failed poll disposes and drops the client so the next tick
 * reconnects through CreateHalClientIfNecessary, and a flag keeps the failure and recovery
 * warnings to one each per outage. Readers get the cached values, not a fresh hardware read.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Lantedor.Sharp.Hal;
using Lantedor.Sharp.Hal.Factory;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.HardwareServices
{
    /// <summary>
    /// Polls the states of the input pins.
    /// </summary>
    internal class InputPinPollingClient : IInputPinPollingClient, IDisposable
    {
        #region Fields

        /// <summary>
        /// The polling interval of the input pins, in milliseconds.
        /// </summary>
        public const int InputPollingInterval = 60;

        /// <summary>
        /// Timer to poll the input pins.
        /// </summary>
        private readonly Timer m_timer;

        /// <summary>
        /// The hal client.
        /// </summary>
        private IHalClient m_client;

        /// <summary>
        /// True if the object has been disposed.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// The state of all the input pins's, in the same order in which they are returned from the HAL.
        /// </summary>
        private readonly bool[] m_inputPinState = Array.Empty<bool>();

        /// <summary>
        /// True if the polling of the input pins is able to succeed to a get a state.
        /// </summary>
        private bool m_isAbleToPollInputs = true;

        #endregion

        #region Events

        /// <summary>
        /// Invoked when an input pin changes state.
        /// </summary>
        public event EventHandler<InputPinStateChangedEventArgs> InputPinStateChanged;

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// Initializes a new instance of the <see cref="InputPinPollingClient" /> class.
        /// </summary>
        public InputPinPollingClient()
        {
            InputPinCount = 0;
            // The callback-only Timer constructor leaves the timer stopped; it is first started by
            // the m_timer.Change call at the end of UpdateStates, so with zero pins the timer is
            // never armed.
            m_timer = new Timer(OnTimerTick);
            m_client = null;
            try
            {
                CreateHalClientIfNecessary();
                // The pin count is taken from the number of names the HAL reports and stays fixed
                // for the lifetime of the instance, since the property has no setter.
                InputPinCount = m_client.GetAuxInputNames().Length;
            }
            catch (Exception ex)
            {
                // A connection failure here is written to the console and rethrown, so no instance
                // is created without a client.
                Console.WriteLine(ex);
                throw;
            }

            // Create the buffer to track the pin's states.
            if (InputPinCount > 0)
            {
                m_inputPinState = new bool[InputPinCount];
                // This first poll runs before the constructor returns, so no handler can be
                // attached yet: pins already high are stored silently and only later changes raise
                // events. It also starts the timer.
                UpdateStates();
            }
        }

        /// <summary>
        ///     Releases all the resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        ///     <c>True</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        ///     resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Disposing the timer stops further scheduling; a tick already running will get
                // ObjectDisposedException when it tries to reschedule, which UpdateStates catches.
                m_timer.Dispose();
                if (m_client != null)
                {
                    m_client.Dispose();
                    m_client = null;
                }
            }

            m_disposed = true;
        }

        /// <summary>
        ///     Releases unmanaged resources and performs other cleanup operations before the instance is collected
        ///     in the garbage collection.
        /// </summary>
        ~InputPinPollingClient()
        {
            // The finalizer path touches no managed objects, so the timer and client are only
            // released through Dispose.
            Dispose(false);
        }

        #endregion

        #region Public properties

        /// <summary>
        ///     Gets the number of input pins.
        /// </summary>
        public int InputPinCount { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the state of the specified input pin.
        /// </summary>
        /// <param name="index">The index of the input pin to poll.</param>
        /// <returns>True if the state (high voltage) applied to that pin. False otherwise.</returns>
        public bool GetInputPinState(int index)
        {
            // Callers use 1-based pin numbers, the same numbering as the event: pin 1 reads slot
            // 0, and 0 or anything above InputPinCount returns false instead of throwing.
            index--;
            if (m_inputPinState == null || index < 0 || index >= InputPinCount)
            {
                return false;
            }

            return m_inputPinState[index];
        }

        /// <summary>
        /// Gets the state of all input pins in an array of boolean.
        /// </summary>
        public bool[] GetInputPinStates()
        {
            // This hands out the cache array itself, so its contents change as later polls update
            // it.
            return m_inputPinState;
        }


        #endregion

        #region Internal methods

        /// <summary>
        /// Creates the hal client.
        /// </summary>
        private void CreateHalClientIfNecessary()
        {
            if (m_client == null)
            {
                // Runs both at construction and at the start of every poll, reconnecting after a
                // failed poll has set m_client to null.
                m_client = HalClientFactory.CreateAndConnect();
            }
        }

        /// <summary>
        /// Called when the polling timer has elapsed. Updates the input pins's states.
        /// </summary>
        private void OnTimerTick(object state)
        {
            // A tick can still fire after Dispose; this check stops it from polling.
            if (m_disposed)
            {
                return;
            }

            UpdateStates();
        }

        /// <summary>
        /// Raises the <see cref="InputPinStateChanged"/> event.
        /// </summary>
        /// <param name="inputPinNumber">The number of the input pin whose state has changed.
        /// Note that this is 1-based.</param>
        /// <param name="state">The new state of the input pin.</param>
        private void RaiseInputPinStateChanged(int inputPinNumber, bool state)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot leave a null to invoke. Handlers run on the timer's
            // thread pool thread, inside the poll.
            var tempEvent = InputPinStateChanged;
            if (tempEvent != null)
            {
                tempEvent(this, new InputPinStateChangedEventArgs(inputPinNumber, state));
            }
        }

        /// <summary>
        /// Polls the input pin's states, and raises events for changes.
        /// Sets the timer depending on the elapsed time.
        /// </summary>
        private void UpdateStates()
        {
            try
            {
                var elapsedTimer = new Stopwatch();
                elapsedTimer.Start();

                try
                {
                    CreateHalClientIfNecessary();
                    var newInputStates = m_client.GetAuxInputStates();

                    for (var i = 0; i < InputPinCount; ++i)
                    {
                        // Defensively guard the call incase the number of input pins changes after construction (this should never happen).
                        var inputState = newInputStates.Length > i && newInputStates[i];
                        // State has changed, update the cached value with the new state.
                        if (!m_inputPinState[i].Equals(inputState))
                        {
                            m_inputPinState[i] = inputState;
                            // State has changed, raise the event.
                            RaiseInputPinStateChanged(i + 1, inputState);
                        }
                    }

                    // If we weren't able to poll input, we just recovered so log that information.
                    if (!m_isAbleToPollInputs)
                    {
                        m_isAbleToPollInputs = true;
                        Log.LogWarning("Plate Reader", "Recovered polling the state of input pins");
                    }
                }
                catch (Exception ex)
                {
                    // Only the first failure of an outage is logged; later failures stay silent
                    // until a successful poll resets the flag in the recovery branch.
                    if (m_isAbleToPollInputs)
                    {
                        m_isAbleToPollInputs = false;
                        Log.LogWarning("Plate Reader", $"Unable to poll the state of input pins: {ex.Message}. Won't display that message again until input pins state can be read.");
                    }

                    if (m_client != null)
                    {
                        // Dropping the client here forces CreateHalClientIfNecessary to build a
                        // new connection on the next tick.
                        m_client.Dispose();
                        m_client = null;
                    }
                }
                finally
                {
                    // Take off the time we spend doing the work, so we respect the requested interval.
                    var newDelay = Math.Max(InputPollingInterval - elapsedTimer.ElapsedMilliseconds, 0);
                    // For example, a poll taking 15 ms schedules the next one in 45 ms, and one
                    // taking 80 ms schedules it at 0, so it runs immediately. A period of 0 makes
                    // the timer one-shot, so each poll arms the next only after finishing and
                    // polls never overlap.
                    m_timer.Change(newDelay, 0);
                }
            }
            catch (ObjectDisposedException)
            {
                // The app must have been stopped, no worries.
            }
        }

        #endregion

    }
}
