namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    /// <summary>
    /// Marks a constraint that a vector specification carries.
    /// </summary>
    public interface IVectorConstraint
    {
    }
}
