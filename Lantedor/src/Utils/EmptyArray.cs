namespace Lantedor.Utils {
    /// <summary>
    /// A static class with methods that provide empty arrays.
    /// </summary>
    public static class EmptyArray {
        /// <summary>
        /// Gets an array of length 0 of the specified type.
        /// </summary>
        public static T[] Empty<T>() {
            return EmptyArrayHelper<T>.Instance;
        }

        /// <summary>
        /// A generic empty array method helper class to avoid regenerating
        /// new instance of empty array over and over again.
        /// </summary>
        private static class EmptyArrayHelper<T> {
            public static readonly T[] Instance = new T[0];
        }
    }
}
