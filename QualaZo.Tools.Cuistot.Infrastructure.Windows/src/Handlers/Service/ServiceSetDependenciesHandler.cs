/*
 * Replaces the list of services that a service depends on by running sc.exe config with a depend=
 * argument. A blank service name makes the call return without doing anything. An empty dependency
 * list clears all dependencies. A nonzero exit code throws.
 */
using System.Linq;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for setting dependent services for an existing service.
    /// </summary>
    public class ServiceSetDependenciesHandler : RequestHandler<ServiceSetDependenciesRequest>
    {
        /// <summary>
        /// The process service.
        /// </summary>
        private readonly IProcessService m_processService;

        public ServiceSetDependenciesHandler(IProcessService processService)
        {
            m_processService = processService;
        }

        protected override void Handle(ServiceSetDependenciesRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.ServiceName))
                return;

            string args;
            // Dependencies must not be null, since Any is called on it directly.
            if (request.Dependencies.Any())
            {
                // Each name is quoted and followed by a slash, then the final slash is trimmed.
                // Example: A and B give "A"/"B", so the full arguments read config Foo depend=
                // "A"/"B".
                var dependencies = request.Dependencies.Aggregate(string.Empty, (current, dependency) => current + string.Format("\"{0}\"/", dependency)).TrimEnd('/');
                args = string.Format("config {0} depend= {1}", request.ServiceName, dependencies);
            }
            else
            {
                // A lone slash as the depend= value tells sc.exe to remove every dependency.
                args = string.Format("config {0} depend= /", request.ServiceName);
            }
            var result = m_processService.Execute("sc.exe", args);
            if (result.ExitCode != 0)
                throw new System.Exception($"Unexpected exit code from process sc.exe. ExitCode: {result.ExitCode} StdOut: {result.StdOut}.");
        }
    }
}
