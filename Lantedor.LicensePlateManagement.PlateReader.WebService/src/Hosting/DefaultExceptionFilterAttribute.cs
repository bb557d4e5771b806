/*
 * Exception filter that writes each unhandled action exception, stack trace included, as a warning
 * to the service's trace source, without changing the response.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting
{
    using Lantedor.LicensePlateManagement.PlateReader.WebService.Diagnostics;
    using System;
    using System.Web.Http.Filters;

    internal sealed class DefaultExceptionFilterAttribute : ExceptionFilterAttribute
    {
        /// <inheritdoc />
        public override void OnException(HttpActionExecutedContext context)
        {
            Logger.Current.TraceWarning(context.Exception.ToString());
        }
    }
}
