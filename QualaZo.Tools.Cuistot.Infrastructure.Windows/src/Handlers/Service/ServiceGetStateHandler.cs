/*
 * Reports a service's current state by reading ServiceController.Status and mapping it to
 * ServiceState. The mapping uses AutoMapper and the ServiceControllerStatus map in MappingProfile.
 * A service that does not exist is reported as Uninstalled rather than as an error. Any other
 * failure is rethrown.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for retrieving a service's current state.
    /// </summary>
    public class ServiceGetStateHandler : RequestHandler<ServiceGetStateRequest, ServiceState>
    {
        private readonly IMapper m_mapper;

        public ServiceGetStateHandler(IMapper mapper)
        {
            m_mapper = mapper;
        }

        protected override ServiceState Handle(ServiceGetStateRequest request)
        {
            try
            {
                using (var service = new ServiceController(request.ServiceName))
                {
                    // ServiceController queries the service lazily, so an unknown name surfaces
                    // here, on reading Status, as InvalidOperationException.
                    return m_mapper.Map<ServiceState>(service.Status);
                }
            }
            catch (InvalidOperationException ex)
            {
                // 1060 is ERROR_SERVICE_DOES_NOT_EXIST, independent of the system language.
                if ((ex.InnerException is Win32Exception win32Ex && win32Ex.NativeErrorCode == 1060)
                    || ex.Message.Contains("not found on computer"))
                {
                    // Either the Win32 error code or the English message text counts as proof that
                    // the service is missing.
                    return ServiceState.Uninstalled;
                }
                // A bare throw keeps the original stack trace for failures other than a missing
                // service.
                throw;
            }
        }
    }
}
