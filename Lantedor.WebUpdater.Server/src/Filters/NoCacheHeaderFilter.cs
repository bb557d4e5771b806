using System;
using System.Web.Http.Filters;
using System.Net.Http.Headers;

namespace Lantedor.WebUpdater.Filters
{
    /// <summary>
    /// Action filter that add no cache headers.
    /// </summary>
    public class NoCacheHeaderFilter : System.Web.Http.Filters.ActionFilterAttribute
    {
        /// <summary>
        /// On action executed
        /// </summary>
        /// <param name="actionExecutedContext">Action Context</param>
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            // When the action threw, the context has no response, so no headers are added.
            if (actionExecutedContext.Response != null)
            {
                actionExecutedContext.Response.Headers.CacheControl = new CacheControlHeaderValue()
                {
                    NoCache = true,
                    NoStore = true,
                    MustRevalidate = true
                };

                actionExecutedContext.Response.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));

                if (actionExecutedContext.Response.Content != null)
                {
                    // Expires is a content header, so it can only be set when the response has a
                    // body.
                    actionExecutedContext.Response.Content.Headers.Expires = DateTimeOffset.UtcNow;
                }
            }
        }
    }
}
