/*
 * Changes a service's display name by running sc.exe config through the process service, and
 * throws on a nonzero exit code. Unlike the description handler, it does not skip blank input: an
 * empty name is passed to sc.exe as is.
 */
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for changing a service's display name.
    /// </summary>
    public class ServiceChangeDisplayNameHandler : RequestHandler<ServiceChangeDisplayNameRequest>
    {
        /// <summary>
        /// The process service.
        /// </summary>
        private readonly IProcessService m_processService;

        public ServiceChangeDisplayNameHandler(IProcessService processService)
        {
            m_processService = processService;
        }

        protected override void Handle(ServiceChangeDisplayNameRequest request)
        {
            // Example: Foo and My Service give: config Foo DisplayName= "My Service". sc.exe needs
            // the space after the equals sign.
            string arguments = $@"config {request.ServiceName} DisplayName= ""{request.NewDisplayName}""";
            var result = m_processService.Execute("sc.exe", arguments);
            if (result.ExitCode != 0)
                throw new System.Exception($"Unexpected exit code from process sc.exe. ExitCode: {result.ExitCode} StdOut: {result.StdOut}.");
        }
    }
}
