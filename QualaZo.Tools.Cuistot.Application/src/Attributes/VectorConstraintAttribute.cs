using QualaZo.Tools.Cuistot.Application.Interfaces;
using System;

namespace QualaZo.Tools.Cuistot.Application.Attributes
{
    /// <summary>
    /// Base class that implements the IVectorConstraint interface.
    /// Inherit this class to implement new constraints.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public abstract class VectorConstraintAttribute : Attribute, IVectorConstraint
    {
        public abstract IVectorConstraint GetConstraint();
    }
}
