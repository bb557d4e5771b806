/*
 * Registers AutoMapper enum maps: the application's ValueKind to RegistryValueKind, and
 * ServiceControllerStatus to the ServiceState returned by the state handler.
 */
using System.ServiceProcess;
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using Microsoft.Win32;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Mappings
{
    public class MappingProfile : Profile
    {
        public MappingProfile()
        {    
            CreateMap<ValueKind, RegistryValueKind>();
            CreateMap<ServiceControllerStatus, ServiceState>();
        }
    }
}
