namespace QualaZo.Tools.Cuistot.Common.Extensions
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public class LambdaComparer<T> : IEqualityComparer<T>
    {
        #region Fields
        private readonly Func<T, T, bool> m_expression; //permanently store a reference to the comparer lambda
        #endregion

        #region Methods
        public LambdaComparer(Func<T, T, bool> lambda)
        {
            // assign the comparer lambda
            m_expression = lambda;
        }

        public bool Equals(T x, T y)
        {
            // invoke the lambda to do the comparison
            return m_expression(x, y);
        }

        /// <summary>
        ///     Disregard the hashcode.
        /// </summary>
        public int GetHashCode(T obj)
        {
            return 0;
        }
        #endregion
    }
}
