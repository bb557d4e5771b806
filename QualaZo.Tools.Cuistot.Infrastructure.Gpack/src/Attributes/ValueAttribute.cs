/*
 * Base attribute storing one text value, passed in by derived constructors.
 */
using System;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Attributes
{
    public abstract class ValueAttribute : Attribute
    {
        public string Value { get; set; }
        protected ValueAttribute(string value)
        {
            // Stored unchecked, so null is kept as given.
            Value = value;
        }
    }
}
