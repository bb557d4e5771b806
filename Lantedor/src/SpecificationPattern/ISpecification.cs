using System;

namespace Lantedor.SpecificationPattern
{
    /// <summary>
    /// Specification pattern interface that implements boolean 
    /// operator composition using Template Method design pattern.
    /// </summary>
    /// <typeparam name="T">Type of the object that will be compared against the specification</typeparam>
    public interface ISpecification<T>
    {
        /// <summary>
        /// Evaluates the provided object or expression and returns 
        /// if it satisfies the specification or not.
        /// </summary>
        /// <param name="candidate">Generic object or expression (T) to be tested against the specification</param>
        /// <returns>True if the specification is respected, false otherwise.</returns>
        bool IsSatisfiedBy(T candidate);

        /// <summary>
        /// Creates a new AndSpecification object, combining two specifications.
        /// </summary>
        /// <param name="other">Another specification to combine with.</param>
        /// <returns>An AndSpecification object.</returns>
        ISpecification<T> And(ISpecification<T> other);

        /// <summary>
        /// Creates a new OrSpecification object, combining two specifications.
        /// </summary>
        /// <param name="other">Another specification to combine with.</param>
        /// <returns>An OrSpecification object.</returns>
        ISpecification<T> Or(ISpecification<T> other);

        /// <summary>
        /// Creates a new NotSpecification object by negating the current one.
        /// </summary>
        /// <returns>A NotSpecification object.</returns>
        ISpecification<T> Not();
    }
}
