namespace Lantedor.Threading.Tasks
{
    /// <summary>
    /// A type for use in <see cref="WorkerThread.Run{T}(System.Func{T})"/> to represent a no-value action.
    /// </summary>
    public struct VoidType
    {
        /// <summary>
        /// Represents a <see cref="VoidType"/> value.
        /// </summary>
        public static readonly VoidType Value = default(VoidType);
    }
}
