/*
 * Wraps the rest of the request pipeline so an exception thrown further down is logged and turned
 * into a JSON error response. Invoke awaits the next delegate, and on failure HandleExceptionAsync
 * picks a result builder by exception type, copies its status code onto the response and writes
 * the serialized error model as the body. An ApiErrorException keeps its own code, data and
 * description, while any other exception becomes an internal server error carrying its message.
 */
using System;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Common.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Models.V1;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Middlewares
{
    public class ErrorHandlingMiddleware
    {
        private readonly RequestDelegate m_next;
        private readonly ILogger<ErrorHandlingMiddleware> m_logger;

        /// <summary>
        /// Null dependencies throw when the pipeline is built rather than on each request.
        /// </summary>
        public ErrorHandlingMiddleware(RequestDelegate next, ILogger<ErrorHandlingMiddleware> logger)
        {
            m_next = next ?? throw new ArgumentNullException(nameof(next));
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await m_next(context);
            }
            catch (Exception exception)
            {
                await HandleExceptionAsync(context, exception);
            }
        }

        private ObjectResult GenerateApiErrorExceptionResult(ApiErrorException exception)
        {
            // The HTTP status is derived from the error code through GetHttpStatusCode, so one
            // code sets both the body and the status.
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

            ObjectResult result;

            switch (exception)
            {
                case ApiErrorException apiErrorException:
                    result = GenerateApiErrorExceptionResult(apiErrorException);
                    break;
                default:
                    result = GenerateUnexpectedExceptionResult(exception);
                    break;
            }

            // ObjectResult.StatusCode is a nullable int, so the status is only copied when a
            // builder set it.
            if (result.StatusCode != null)
                context.Response.StatusCode = (int)result.StatusCode;

            context.Response.ContentType = "application/json";

            // Only result.Value is serialized, and the ObjectResult is never run through MVC.
            return context.Response.WriteAsync(JsonConvert.SerializeObject(result.Value));
        }
    }
}
