/*
 * Base for combinable specifications: subclasses supply IsSatisfiedBy, while And, Or and Not wrap
 * this instance in a new composite that re-evaluates its parts on every call.
 */
namespace Lantedor.SpecificationPattern
{
    // The Specification Pattern
    // Source : http://en.wikipedia.org/wiki/Specification_pattern
    public abstract class CompositeSpecification<T> : ISpecification<T>
    {
        public abstract bool IsSatisfiedBy(T candidate);

        public ISpecification<T> And(ISpecification<T> other)
        {
            return new AndSpecification<T>(this, other);
        }

        public ISpecification<T> Not()
        {
            return new NotSpecification<T>(this);
        }

        public ISpecification<T> Or(ISpecification<T> other)
        {
            return new OrSpecification<T>(this, other);
        }
    }
}
