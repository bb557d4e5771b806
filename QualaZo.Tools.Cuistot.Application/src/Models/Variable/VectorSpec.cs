/*
 * Metadata describing one instruction vector: name, description, default text, optional and
 * not-assignable flags, and a constraint list created empty so callers can add to it directly.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Variable
{
    public class VectorSpec
    {
        public VectorSpec()
        {
            Constraints = new List<IVectorConstraint>();
        }

        public List<IVectorConstraint> Constraints { get; }

        public string DefaultValue { get; set; }

        public string Description { get; set; }

        public string Name { get; set; }

        public bool NotAssignable { get; set; }

        public bool Optional { get; set; }
    }
}
