/*
 * Classifies execution states as erroneous or not.
 */
namespace Lantedor.Concurrency
{
    /// <summary>
    /// Extensions for the <see cref="ExecutionState"/> enum.
    /// </summary>
    public static class ExecutionStateExtension
    {
        /// <summary>
        /// Returns true if this is in error or cancelled.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsErroneous(this ExecutionState s)
        {
            // Only Error and Cancelled count as erroneous. Every other ExecutionState value
            // returns false.
            return s == ExecutionState.Error || s == ExecutionState.Cancelled;
        }
    }
}
