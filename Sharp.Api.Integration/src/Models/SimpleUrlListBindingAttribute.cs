/*
 * Lets an action's array parameter be bound from the route through SimpleUrlListBinding, closed
 * over the array's element type.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models
{
    using System;
    using System.Web.Http;
    using System.Web.Http.Controllers;

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false, AllowMultiple = false)]
    public class SimpleUrlListBindingAttribute : ParameterBindingAttribute
    {
        public override HttpParameterBinding GetBinding(HttpParameterDescriptor paramDesc)
        {
            // For a non-array parameter GetElementType returns null, and MakeGenericType then
            // throws.
            Type bindertype = typeof(SimpleUrlListBinding<>).MakeGenericType(paramDesc.ParameterType.GetElementType());

            return (HttpParameterBinding)Activator.CreateInstance(bindertype, paramDesc, paramDesc.ParameterName);
        }
    }
}
