/*
 * Sets a Windows service's description by running sc.exe through the injected process service. A
 * nonzero exit code from sc.exe is raised as an exception. A null, empty or whitespace description
 * counts as nothing to change, so no process is started.
 */
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for changing a service's description.
    /// </summary>
    public class ServiceChangeDescriptionHandler : RequestHandler<ServiceChangeDescriptionRequest>
    {
        /// <summary>
        /// The process service.
        /// </summary>
        private readonly IProcessService m_processService;

        public ServiceChangeDescriptionHandler(IProcessService processService)
        {
            m_processService = processService;
        }

        protected override void Handle(ServiceChangeDescriptionRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.NewDescription))
            {
                // Example: service Foo with description My svc gives: description Foo "My svc".
                // The quotes keep a description containing spaces as one argument.
                string arguments = $@"description {request.ServiceName} ""{request.NewDescription}""";
                var result = m_processService.Execute("sc.exe", arguments);
                // The message carries sc.exe's exit code and standard output so the cause can be
                // read from the exception alone.
                if (result.ExitCode != 0)
                    throw new System.Exception($"Unexpected exit code from process sc.exe. ExitCode: {result.ExitCode} StdOut: {result.StdOut}.");
            }
        }
    }
}
