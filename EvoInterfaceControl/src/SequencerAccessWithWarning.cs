/*
 * Wraps another sequencer access and forwards every call to it. The three command-writing methods
 * go through Execute, which absorbs a Win32 error with native code 1: it logs that error once and
 * then turns every later command call into a silent no-op. Other Win32 errors are rethrown, and
 * the four limit properties are read straight from the wrapped object with no guard.
 */
using Quanevik;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace EvoInterfaceControl
{
    /// <summary>
    /// When the underlying Quanevik driver isn't at the correct version, we return an InvalidFunction exception.
    /// In this case, log a warning message and discard all future calls to disable error monitoring.
    /// </summary>
    internal class SequencerAccessWithWarning : ISequencerAccess
    {
        private readonly ILog m_log;
        private readonly ISequencerAccess m_sequencerAccess;
        /// <summary>
        /// Set only in Execute and never cleared, so once an invalid-function error is seen,
        /// sequencer commands stay disabled for the life of this wrapper.
        /// </summary>
        private bool m_invalidFunctionExceptionReceived;

        /// <summary>
        /// These reads bypass Execute, so they still reach the wrapped object, and can still throw,
        /// after command calls have been disabled.
        /// </summary>
        public int SequencerCommandMaximumDelay => m_sequencerAccess.SequencerCommandMaximumDelay;
        public int SequencerMaximumFrameCount => m_sequencerAccess.SequencerMaximumFrameCount;
        public int SequencerMaximumRepeatedSequenceItems => m_sequencerAccess.SequencerMaximumRepeatedSequenceItems;
        public int SequencerMaximumRunOnceSequenceItems => m_sequencerAccess.SequencerMaximumRunOnceSequenceItems;

        public SequencerAccessWithWarning(ISequencerAccess sequencerAccess, ILog log)
        {
            m_sequencerAccess = sequencerAccess;
            m_log = log;
        }

        public void EnableSequencerRepeatedCommands(int frameCount)
        {
            Execute(() => m_sequencerAccess.EnableSequencerRepeatedCommands(frameCount));
        }

        public void SetSequencerRepeatedCommands(int frameIndex, IReadOnlyList<SequencerCommand> commands, bool append)
        {
            Execute(() => m_sequencerAccess.SetSequencerRepeatedCommands(frameIndex, commands, append));
        }

        public void SetSequencerRunOnceCommands(IReadOnlyList<SequencerCommand> commands, bool append)
        {
            Execute(() => m_sequencerAccess.SetSequencerRunOnceCommands(commands, append));
        }

        private void Execute(Action action)
        {
            // Checked before invoking, so a call made after the first invalid-function error does
            // nothing and throws nothing.
            if (m_invalidFunctionExceptionReceived)
            {
                return;
            }
            try
            {
                action();
            }
            catch (Win32Exception exception)
            {
                // Only native code 1 switches the wrapper into discard mode; the log call passes
                // the exception so its details are kept.
                if (exception.NativeErrorCode == 1 /*ERROR_INVALID_FUNCTION*/)
                {
                    m_log.LogError("EvoInterface", "Cannot access sequencer. Make sure Quanevik driver is " +
                        "at least at revision 12.8.0.10. All other accesses to sequencer will be discarded (LPR exposure" +
                        " will not work).", exception);
                    m_invalidFunctionExceptionReceived = true;
                }
                else
                {
                    // A bare throw rethrows the original exception with its stack trace, so
                    // callers see every other Win32 failure unchanged.
                    throw;
                }
            }
        }

    }
}
