/*
 * Instruction that removes a service by name. ExecuteAsync queries the current ServiceState and
 * returns early when the service is already uninstalled. It stops the service first when it is
 * running, then sends the uninstall request.
 */
using System;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Service
{
    public class UninstallService: BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("The name of the service to uninstall.", nameof(Name))]
        public IVariableVector<string> Name { get; }

        public UninstallService(int entityId, string description, IVariableVector<string> name, IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var resolvedName = await Name.GetValueAsync(executionContext).ConfigureAwait(false);

            var currentState = await m_mediator.Send(new ServiceGetStateRequest
            {
                ServiceName = resolvedName
            }).ConfigureAwait(false);
            
            executionContext.Trace($"Service '{resolvedName}' current status is '{currentState}'.");
            // The check returns before any stop or uninstall request, so no further requests go
            // out for an already-removed service.
            if (currentState == ServiceState.Uninstalled)
            {
                executionContext.Trace($"Service '{resolvedName}' is already uninstalled.");
                return;
            }

            // Only the Running state triggers a stop. Any other state besides Uninstalled goes
            // straight to the uninstall request. The stop request carries a 125-second service
            // timeout, and nothing it returns is inspected here.
            if (currentState == ServiceState.Running)
            {
                executionContext.Trace($"Service '{resolvedName}' is running and will be stopped before uninstallation.");
                await m_mediator.Send(new ServiceSetStatusRequest
                {
                    ServiceName = resolvedName,
                    WantRunning = false,
                    ServiceTimeoutSeconds = 125
                }).ConfigureAwait(false);
            }

            await m_mediator.Send(new ServiceUninstallRequest
            {
                ServiceName = resolvedName
            }).ConfigureAwait(false);

            executionContext.Trace($"Service '{resolvedName}' is now uninstalled.");
        }
    }
}
