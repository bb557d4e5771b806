/*
 * Contract for an HTTP endpoint that is identified by a path and handles requests given as an
 * HttpContext.
 */
#region ~~~~~util directives~~~~~

#region entity types util directives

using Lantedor.UnitSimulator.Common.Http;

#endregion entity types util directives

#endregion ~~~~~util directives~~~~~

namespace Lantedor.UnitSimulator.Http.Base
{
    public interface ICgi
    {
        /// <summary>
        /// Read-only, so implementers decide the path and callers cannot change it.
        /// </summary>
        string Path { get;  }
                
        /// <summary>
        /// Handles an http request
        /// </summary>
        void HandleRequest(HttpContext context);
    }
}
