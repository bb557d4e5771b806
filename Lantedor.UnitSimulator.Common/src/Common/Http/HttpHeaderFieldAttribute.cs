/*
 * Defines an attribute, allowed only on classes, that stores one header field name string in Field
 * for later lookup from the tagged class.
 */
namespace Lantedor.UnitSimulator.Common.Http
{ 
    /// <summary>
    /// Http header field attribute
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class HttpHeaderFieldAttribute : System.Attribute
    {
        /// <summary>
        /// Get field name
        /// </summary>
        public string Field { get; private set; }

        /// <summary>
        /// Ctor of HttpHeaderFieldAttribute
        /// </summary>
        /// <param name="field">Field name</param>
        public HttpHeaderFieldAttribute(string field)
        {
            // The name is stored as given, with no check for null or empty, and the private setter
            // means only this constructor sets it.
            Field = field;
        }
    }
}
