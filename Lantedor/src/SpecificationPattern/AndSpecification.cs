/*
 * Composite rule satisfied only when both wrapped specifications accept the candidate; the second
 * is evaluated only if the first passes, because && short-circuits.
 */
namespace Lantedor.SpecificationPattern
{
    //Source: http://en.wikipedia.org/wiki/Specification_pattern
    public class AndSpecification<T> : CompositeSpecification<T>
    {
        private readonly ISpecification<T> m_specification1;
        private readonly ISpecification<T> m_specification2;

        public AndSpecification(ISpecification<T> spec1, ISpecification<T> spec2)
        {
            this.m_specification1 = spec1;
            this.m_specification2 = spec2;
        }

        public override bool IsSatisfiedBy(T candidate)
        {
            return m_specification1.IsSatisfiedBy(candidate) && m_specification2.IsSatisfiedBy(candidate);
        }
    }
}
