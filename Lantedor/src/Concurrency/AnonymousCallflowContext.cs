namespace Lantedor.Concurrency
{
    using System;

    /// <summary>
    /// Anonymous callflow context.
    /// </summary>
    internal class AnonymousCallflowContext : ICallflowContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AnonymousCallflowContext"/> class.
        /// </summary>
        /// <param name="onContinue">The action to execute when the continuation must continue.</param>
        public AnonymousCallflowContext(Action onContinue)
        {
            m_onContinue = onContinue;
        }

        /// <summary>
        /// The action to execute when the continuation must continue.
        /// </summary>
        private Action m_onContinue;

        /// <summary>
        /// Continues the execution flow.
        /// </summary>
        public void Continue()
        {
            m_onContinue();
        }
    }
}
