/*
 * Registers a new Windows service by building an sc.exe CREATE command from the request and
 * running it through the process service. A nonzero exit code becomes an exception holding the
 * exit code and output.
 */
using System;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for performing a ServiceInstall request.
    /// </summary>
    public class ServiceInstallHandler : RequestHandler<ServiceInstallRequest>
    {
        private readonly IProcessService m_processService;

        public ServiceInstallHandler(IProcessService processService)
        {
            m_processService = processService;
        }

        protected override void Handle(ServiceInstallRequest request)
        {           
            // The index is the numeric StartMode: 0 boot, 1 system, 2 auto, 3 demand, 4 disabled.
            // A value outside 0 to 4 makes the lookup throw IndexOutOfRangeException.
            string[] startTypes = { "boot", "system", "auto", "demand", "disabled" };
            string startMode = startTypes[(int)request.StartMode];
            // Example: Foo, path C:\svc.exe, mode 2 and name Foo Svc give: CREATE Foo binpath=
            // "C:\svc.exe" start= auto displayname= "Foo Svc".
            string cmd = $@"CREATE {request.ServiceName} binpath= ""{request.ServiceExecutablePath}"" start= {startMode} displayname= ""{request.ServiceDisplayName}""";

            var result = m_processService.Execute("sc.exe", cmd);
            if (result.ExitCode != 0)
                throw new Exception(String.Format("Unexpected exit code from process sc.exe. ExitCode: {0} StdOut: {1}.", result.ExitCode, result.StdOut));
        }
    }
}
