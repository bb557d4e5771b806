using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Device;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Device
{
    /// <summary>
    /// Runs devcon (the device console) of the OS platform, from beside this assembly.
    /// </summary>
    public abstract class DevConHandlerBase
    {
        // devcon exits with 1 when the change needs a reboot to complete.
        private const int RebootRequiredExitCode = 1;

        private readonly IProcessService m_processService;

        protected DevConHandlerBase(IProcessService processService)
        {
            m_processService = processService;
        }

        protected static string GetDevConPath(OsBitsPlatform osBitsPlatform)
        {
            return DevConHelpers.GetDevConPath(osBitsPlatform, EmbeddedResources.GetAssemblyBasePath(typeof(DevConHelpers).Assembly));
        }

        /// <summary>Runs devcon; true when a reboot is required.</summary>
        protected bool RunDevCon(OsBitsPlatform osBitsPlatform, string arguments)
        {
            var result = m_processService.Execute(GetDevConPath(osBitsPlatform), arguments);
            if (result.ExitCode != 0 && result.ExitCode != RebootRequiredExitCode)
                throw new Exception($"Unexpected exit code from devcon. ExitCode: {result.ExitCode} StdOut: {result.StdOut}.");

            return result.ExitCode == RebootRequiredExitCode;
        }
    }

    /// <summary>
    /// Puts the devcon of the platform beside this assembly, from the embedded resources, unless it is already there.
    /// </summary>
    public class DevConPrepareHandler : AsyncRequestHandler<DevConPrepareRequest>
    {
        protected override async Task Handle(DevConPrepareRequest request, CancellationToken cancellationToken)
        {
            var path = DevConHelpersPath(request.OsBitsPlatform);
            if (!File.Exists(path))
            {
                await EmbeddedResources.ExtractResourceToFile(typeof(DevConHelpers).Assembly, Path.GetFileName(path), path).ConfigureAwait(false);
            }
        }

        private static string DevConHelpersPath(OsBitsPlatform osBitsPlatform)
        {
            return DevConHelpers.GetDevConPath(osBitsPlatform, EmbeddedResources.GetAssemblyBasePath(typeof(DevConHelpers).Assembly));
        }
    }

    public class DevConRescanHandler : DevConHandlerBase, IRequestHandler<DevConRescanRequest>
    {
        public DevConRescanHandler(IProcessService processService) : base(processService)
        {
        }

        public Task<Unit> Handle(DevConRescanRequest request, CancellationToken cancellationToken)
        {
            RunDevCon(request.OsBitsPlatform, "rescan");
            return Unit.Task;
        }
    }

    public class DevConUpdateHandler : DevConHandlerBase, IRequestHandler<DevConUpdateRequest, bool>
    {
        public DevConUpdateHandler(IProcessService processService) : base(processService)
        {
        }

        public Task<bool> Handle(DevConUpdateRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(RunDevCon(request.OsBitsPlatform, $"update \"{request.DriverPath}\" \"{request.DeviceId}\""));
        }
    }

    public class DevConChangeStateHandler : DevConHandlerBase, IRequestHandler<DevConChangeStateRequest, bool>
    {
        public DevConChangeStateHandler(IProcessService processService) : base(processService)
        {
        }

        public Task<bool> Handle(DevConChangeStateRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(RunDevCon(request.OsBitsPlatform, $"{(request.NewState ? "enable" : "disable")} \"{request.DeviceId}\""));
        }
    }
}
