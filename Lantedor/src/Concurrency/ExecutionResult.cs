using System;
using System.Runtime.ExceptionServices;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// Represent the result of an asynchronous <see cref="RetryableExecutor"/> operation.
    /// </summary>
    public class ExecutionResult
    {
        /// <summary>
        /// Raised when the execution state changes
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Gets the states of the operation.
        /// </summary>
        /// <value>The current state.</value>
        public ExecutionState CurrentState { get; private set; }

        /// <summary>
        /// Gets the exceptions that have occurred during the execution.
        /// </summary>
        /// <value>Exceptions that occurred during the execution</value>
        public AggregateException OccurredExceptions { get; private set; }

        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// When the execution operation is in <see cref="ExecutionState.ThresholdReached"/> or
        /// <see cref="ExecutionState.TimeoutReached"/> it re-throws the reported exceptions.
        /// </summary>
        /// <exception cref="AggregateException">When the operation has reached its failure threshold or timeout and failed.</exception>
        public void ThrowIfErronous()
        {
            if (CurrentState == ExecutionState.ThresholdReached ||
                CurrentState == ExecutionState.TimeoutReached)
            {
                if (OccurredExceptions != null)
                    throw OccurredExceptions;
            }
        }

        /// <summary>
        /// Factory method to create an instance of execution result
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="exceptions">The exceptions.</param>
        /// <returns></returns>
        internal static ExecutionResult Create(ExecutionState state, AggregateException exceptions)
        {
            return new ExecutionResult { CurrentState = state, OccurredExceptions = exceptions };
        }

        internal void UpdateState(ExecutionResult newState)
        {
            bool hasChanged = false;
            if (CurrentState != newState.CurrentState)
            {
                CurrentState = newState.CurrentState;
                hasChanged = true;
            }
            if (OccurredExceptions != newState.OccurredExceptions)
            {
                OccurredExceptions = newState.OccurredExceptions;
                hasChanged = true;
            }
            if (hasChanged)
            {
                OnStateChanged();
            }
        }
    }
}
