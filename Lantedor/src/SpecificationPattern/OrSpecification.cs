/*
 * Composite rule satisfied when either wrapped specification accepts the candidate; the second is
 * consulted only when the first rejects it, because || short-circuits.
 */
namespace Lantedor.SpecificationPattern
{
    //Source : http://en.wikipedia.org/wiki/Specification_pattern
    public class OrSpecification<T> : CompositeSpecification<T>
    {
        private readonly ISpecification<T> m_specification1;
        private readonly ISpecification<T> m_specification2;

        public OrSpecification(ISpecification<T> specification1, ISpecification<T> specification2)
        {
            this.m_specification1 = specification1;
            this.m_specification2 = specification2;
        }

        public override bool IsSatisfiedBy(T candidate)
        {
            return m_specification1.IsSatisfiedBy(candidate) || m_specification2.IsSatisfiedBy(candidate);
        }
    }
}
