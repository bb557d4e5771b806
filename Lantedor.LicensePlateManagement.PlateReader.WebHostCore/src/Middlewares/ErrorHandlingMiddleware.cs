/*
 * Wraps the rest of the request pipeline and turns any exception it throws into a JSON error
 * response. An ApiErrorException becomes an ErrorModel built from its error code, data and
 * description, with the HTTP status derived from the error code. Any other exception becomes an
 * internal-server-error model that carries the exception message. The exception is logged before
 * the response is written.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Middlewares
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Logging;
    using Models.V1;
    using Newtonsoft.Json;
    using Sharp.Common.Enumerations;
    using Sharp.Common.Exceptions;
    using Microsoft.AspNetCore.Mvc;
    using Sharp.Common.Extensions;

    public class ErrorHandlingMiddleware
    {
        private readonly ILogger<ErrorHandlingMiddleware> m_logger;

        private readonly RequestDelegate m_next;

        public ErrorHandlingMiddleware(RequestDelegate next, ILogger<ErrorHandlingMiddleware> logger)
        {
            m_next = next ?? throw new ArgumentNullException(nameof(next));
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                // Only exceptions thrown by later middleware are caught here; a normal return
                // passes through untouched.
                await m_next(context);
            }
            catch (Exception ex)
            {
                await HandleExceptionAsync(context, ex);
            }
        }

        private ObjectResult GenerateApiErrorExceptionResult(ApiErrorException exception)
        {
            return new ObjectResult(new ErrorModel(exception.ErrorCode, exception.ErrorData, exception.Description))
            {
                StatusCode = (int)exception.ErrorCode.GetHttpStatusCode()
            };
        }

        private ObjectResult GenerateUnexpectedExceptionResult(Exception exception)
        {
            var errorModel = ErrorModel.AsInternalServerError(exception.Message);

            return new ObjectResult(errorModel)
            {
                StatusCode = (int)errorModel.StatusCode
            };
        }

        private Task HandleExceptionAsync(HttpContext context, Exception exception)
        {
            m_logger.LogError(exception, exception.Message);
            // Pattern order matters: ApiErrorException must be matched before the discard, or
            // every error would be reported as an internal server error.
            var errorResult = exception switch
            {
                ApiErrorException apiErrorException => GenerateApiErrorExceptionResult(apiErrorException),
                _ => GenerateUnexpectedExceptionResult(exception)
            };

            // Both result builders set StatusCode, so this check passes for every result produced
            // here.
            if (errorResult.StatusCode != null)
            {
                context.Response.StatusCode = errorResult.StatusCode.Value;
            }

            context.Response.ContentType = "application/json";

            // Only the result's Value, the ErrorModel, is serialized with Newtonsoft. The
            // ObjectResult itself is never executed, so MVC output formatting is bypassed.
            return context.Response.WriteAsync(JsonConvert.SerializeObject(errorResult.Value));
        }
    }
}
