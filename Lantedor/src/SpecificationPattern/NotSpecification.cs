/*
 * Inverts the wrapped specification, accepting exactly the candidates it rejects; the inner
 * specification is evaluated again on every call.
 */
namespace Lantedor.SpecificationPattern
{
    // Source: http://en.wikipedia.org/wiki/Specification_pattern
    public class NotSpecification<T> : CompositeSpecification<T>
    {
        private readonly ISpecification<T> m_toNegate;

        public NotSpecification(ISpecification<T> toNegate)
        {
            this.m_toNegate = toNegate;
        }

        public override bool IsSatisfiedBy(T candidate)
        {
            return !m_toNegate.IsSatisfiedBy(candidate);
        }
    }
}
