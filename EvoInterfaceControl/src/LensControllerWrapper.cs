/*
 * Drives an iris motor through ILensController while tracking its position as an index into a
 * relative-aperture table. The table's index 0 is the fully closed position and its last index is
 * the fully open one. The position is unknown until the first move; any move from an unknown
 * position first runs FullOpen to set a known index. Absolute, relative and fraction moves are all
 * turned into a step delta that is clamped between a minimum allowed index and the top index. Each
 * delta goes to CallMove, which waits for the previous move before starting the next one as a
 * background task.
 */
using CmuInterfaceControl;
using System;
using System.Threading.Tasks;

namespace EvoInterfaceControl
{
    public class LensControllerWrapper
    {
        /// <summary>
        ///  The floating point type can represent numbers downto the 15-16th decimal place, so we can set the epsilon to 1E-6.
        /// </summary>
        public const double Epsilon = 1E-06;

        /// <summary>
        /// Guards m_currentIndex, m_operationCountAfterLastSafety and m_task. C# lock is reentrant,
        /// so methods that already hold it can call FullOpen or MoveRelativeCount.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Extra steps added past the table span when moving to an end. This lets the motor reach
        /// the end however far the tracked index has drifted.
        /// </summary>
        private readonly int m_extraStepCountForSafety;
        private readonly ILensController m_lensController;
        /// <summary>
        /// The highest table index whose aperture is at or below irisMinFraction. Moves that aim
        /// lower are raised to it, but FullClose still goes to index 0.
        /// </summary>
        private readonly int m_minAllowedStepIndex;
        private readonly float[] m_relativeApertureTable;
        private readonly int m_stepCount;
        /// <summary>
        /// Null until the first FullClose or FullOpen, so the position is unknown before that.
        /// </summary>
        private int? m_currentIndex;
        /// <summary>
        /// Counts the moves made since the last overdrive to an end. MoveFromCurrentToNextIndex
        /// adds the extra safety steps when opening fully only if this count is above zero.
        /// </summary>
        private int m_operationCountAfterLastSafety;
        private Task m_task;

        /// <summary>
        /// True only while a started move has not yet completed; false when no move has started or
        /// after Wait.
        /// </summary>
        public bool IsChanging => !(m_task?.IsCompleted ?? true);

        /// <summary>
        /// When the position is unknown this returns -(n-1)/(n-1) = -1. Otherwise it is the index
        /// over the top index; for example, index 5 of an 11-entry table gives 0.5.
        /// </summary>
        public double AbsolutePosition => m_currentIndex.GetValueOrDefault(-(m_stepCount - 1)) / (double)(m_stepCount - 1);

        public double RelativeAperture => m_currentIndex.HasValue ? m_relativeApertureTable[m_currentIndex.Value] : -1;

        public LensControllerWrapper(ILensController lensController, float irisMinFraction, float[] relativeApertureTable)
        {
            if (lensController == null)
            {
                throw new ArgumentNullException(nameof(lensController));
            }
            if (irisMinFraction < 0 || irisMinFraction > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(irisMinFraction));
            }

            if (relativeApertureTable == null)
            {
                throw new ArgumentNullException(nameof(relativeApertureTable));
            }

            m_lensController = lensController;
            m_stepCount = relativeApertureTable.Length;
            // For example, a 50-entry table gives 5 extra steps, and a 15-entry table gives max(1,
            // 2) = 2.
            m_extraStepCountForSafety = Math.Max(m_stepCount / 10, 2);

            m_relativeApertureTable = relativeApertureTable;
            m_minAllowedStepIndex = FindMinAllowedStepIndex(irisMinFraction, relativeApertureTable);

            // Also triggered by an empty table, because the search then finds no entry.
            if (m_minAllowedStepIndex < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(irisMinFraction),
                    "irisMinFraction out of relativeApertureTable range");
            }
        }

        /// <summary>
        /// Scans from the last entry downward and returns the first index whose aperture is at or
        /// below irisMinFraction, or -1 if there is none. For example, table {0, 0.2, 0.5, 1} with
        /// 0.3 gives index 1.
        /// </summary>
        public static int FindMinAllowedStepIndex(float irisMinFraction, float[] relativeApertureTable)
        {
            var minAllowedStepIndex = -1;
            for (var i = relativeApertureTable.Length - 1; i >= 0; i--)
            {
                if (relativeApertureTable[i] <= irisMinFraction)
                {
                    minAllowedStepIndex = i;
                    break;
                }
            }

            return minAllowedStepIndex;
        }

        public void Execute(IrisCommand command)
        {
            switch (command.CommandType)
            {
                case IrisCommandType.FullClose:
                    FullClose();
                    break;
                case IrisCommandType.FullOpen:
                    FullOpen();
                    break;
                case IrisCommandType.MoveRelativeFraction:
                    MoveRelativeFraction(command.Value);
                    break;
                case IrisCommandType.MoveRelativeCount:
                    // Math.Round uses banker's rounding, so a value of 2.5 becomes a count of 2
                    // and 3.5 becomes 4.
                    MoveRelativeCount((int)Math.Round(command.Value));
                    break;
                case IrisCommandType.MoveAbsoluteFraction:
                    MoveAbsoluteFraction(command.Value);
                    break;
                case IrisCommandType.MoveAbsoluteIndex:
                    MoveAbsoluteIndex((int)Math.Round(command.Value));
                    break;
                default:
                    throw new Exception("What else?");
            }
        }

        public void FullClose()
        {
            lock (m_lock)
            {
                // Drives more steps than the whole table spans, so the iris ends closed wherever
                // it started; the tracked index is then set to 0.
                CallMove(-(m_stepCount + m_extraStepCountForSafety));
                m_currentIndex = 0;
                m_operationCountAfterLastSafety = 0;
            }
        }

        public void FullOpen()
        {
            lock (m_lock)
            {
                CallMove(m_stepCount + m_extraStepCountForSafety);
                m_currentIndex = m_stepCount - 1;
                m_operationCountAfterLastSafety = 0;
            }
        }

        public void MoveAbsoluteFraction(double absoluteFraction)
        {
            if (absoluteFraction < 0 || absoluteFraction > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(absoluteFraction), "absolute position should be between 0 and 1");
            }

            // Picks the table entry with the aperture nearest to the fraction, not a linear step
            // position.
            var index = FindIndex(absoluteFraction);

            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(absoluteFraction),
                    "absolute incompatible with relativeApertureTable");
            }

            MoveAbsoluteIndex(index);
        }

        public void MoveAbsoluteIndex(int absoluteStepIndex)
        {
            lock (m_lock)
            {
                var currentIndex = GetCurrentIndex();
                MoveFromCurrentToNextIndex(currentIndex, absoluteStepIndex);
            }
        }

        /// <summary>
        /// A zero count returns before taking the lock, so it never triggers the homing FullOpen
        /// when the position is unknown.
        /// </summary>
        public void MoveRelativeCount(int relativeStepCount)
        {
            if (relativeStepCount == 0)
            {
                return;
            }

            lock (m_lock)
            {
                var currentIndex = GetCurrentIndex();
                var nextIndex = currentIndex + relativeStepCount;
                MoveFromCurrentToNextIndex(currentIndex, nextIndex);
            }
        }

        public void MoveRelativeFraction(double relativeFraction)
        {
            if (relativeFraction < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(relativeFraction), "relative position should be over 0");
            }

            // Exactly 1 means no change. Any other value below 1 closes by at least one step, and
            // any value above 1 opens by at least one step.
            if (relativeFraction == 1)
            {
                return;
            }

            lock (m_lock)
            {
                var index = GetCurrentIndex();
                var aperture = m_relativeApertureTable[index];
                // Scales the current aperture, clamps it to [0,1] and takes the nearest index. For
                // example, with table {0, .25, .5, .75, 1} at index 2, a fraction of 0.6 gives
                // 0.3, which picks index 1 for a delta of -1. A fraction of 1.1 gives 0.55, which
                // stays at index 2 and is forced to +1.
                var relativeAperture = aperture * relativeFraction;

                if (relativeAperture < 0)
                {
                    relativeAperture = 0;
                }
                else if (relativeAperture > 1)
                {
                    relativeAperture = 1;
                }

                var nextStepIndex = FindIndex(relativeAperture);
                var stepCountDelta = nextStepIndex - index;

                if (relativeFraction > 1)
                {
                    stepCountDelta = Math.Max(stepCountDelta, 1);
                }
                else
                {
                    stepCountDelta = Math.Min(stepCountDelta, -1);
                }

                // Re-enters the lock already held and then goes through the same clamping as any
                // relative move.
                MoveRelativeCount(stepCountDelta);
            }
        }

        public void Wait()
        {
            lock (m_lock)
            {
                WaitForPreviousCommandToComplete();
                m_task = null;
            }
        }

        /// <summary>
        /// Waits for the previous move, up to the timeout, so moves reach the controller one at a
        /// time. Callers set m_currentIndex right after this returns, before the new move finishes.
        /// </summary>
        private void CallMove(int stepCount)
        {
            WaitForPreviousCommandToComplete();
            m_task = Task.Factory
                .StartNew(() => CallMoveAsync(stepCount))
                .Unwrap();
        }

        /// <summary>
        /// Failures and exceptions are only logged. The tracked index the caller already set is
        /// kept as it is.
        /// </summary>
        private async Task CallMoveAsync(int stepCount)
        {
            try
            {
                var success = await m_lensController.MoveIrisAsync(stepCount);
                if (!success)
                {
                    Log.LogError("Fail when moving iris.", null);
                }
            }
            catch (Exception exception)
            {
                Log.LogError("Error when moving iris.", exception);
            }
        }

        private int FindIndex(double absoluteFraction)
        {
            var minDistance = double.MaxValue;
            var minDistanceStepIndex = -1;
            for (var i = 0; i < m_relativeApertureTable.Length; i++)
            {
                var distance = Math.Abs(m_relativeApertureTable[i] - absoluteFraction);
                // Because the comparison is <=, ties go to the later index. For an empty table it
                // returns -1.
                if (distance <= minDistance)
                {
                    minDistance = distance;
                    minDistanceStepIndex = i;
                }
            }

            return minDistanceStepIndex;
        }

        private int GetCurrentIndex()
        {
            if (m_currentIndex == null)
            {
                // Homes to the open end so that moves from an unknown position start at the top
                // index.
                FullOpen();
            }

            return m_currentIndex.GetValueOrDefault();
        }

        private void MoveFromCurrentToNextIndex(int currentIndex, int nextIndex)
        {
            var safetyCount = 0;

            // Targets at or above the top are clamped to it. Extra safety steps are added only
            // when the iris actually moves and at least one move has been made since the last
            // overdrive. For example, with 50 steps and 5 extra, from 40 to 60 the target becomes
            // 49 and the delta is 49-40+5 = 14.
            if (nextIndex >= m_stepCount - 1)
            {
                nextIndex = m_stepCount - 1;
                if (currentIndex != nextIndex && m_operationCountAfterLastSafety > 0)
                {
                    safetyCount = m_extraStepCountForSafety;
                    m_operationCountAfterLastSafety = 0;
                }
            }
            else if (nextIndex < m_minAllowedStepIndex)
            {
                nextIndex = m_minAllowedStepIndex;
            }

            var stepCountDelta = nextIndex - currentIndex + safetyCount;
            // No-op moves return without calling the controller and without counting as an
            // operation.
            if (stepCountDelta == 0)
            {
                return;
            }

            CallMove(stepCountDelta);
            m_currentIndex = nextIndex;
            // Only moves without the overdrive count toward the next safety overdrive.
            if (safetyCount == 0)
            {
                m_operationCountAfterLastSafety++;
            }
        }

        private void WaitForPreviousCommandToComplete()
        {
            try
            {
                if (m_task == null)
                {
                    return;
                }

                const int timeoutInSeconds = 5;
                // A timeout only logs; the move may still be running when the next one starts.
                if (!m_task.Wait(TimeSpan.FromSeconds(timeoutInSeconds)))
                {
                    Log.LogError("Timing out when sending command to iris.", null);
                }
            }
            catch (Exception exception)
            {
                Log.LogError("Error when trying to set iris.", exception);
            }
        }
    }
}
