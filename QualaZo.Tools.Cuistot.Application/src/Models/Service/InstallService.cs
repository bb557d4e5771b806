/*
 * Defines an instruction that installs a service only when it is not already present. ExecuteAsync
 * resolves the name, executable path, start mode and display name vectors against the execution
 * context. It then asks the mediator for the current ServiceState and sends a
 * ServiceInstallRequest only when that state is Uninstalled. Any other state makes the run a
 * traced no-op, so a second run finds the service and stops. CheckupAsync does nothing.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using MediatR;
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Service
{
    public class InstallService : BaseInstruction
    {
        /// <summary>
        /// Mediator that carries both the state query and the install request; it is set once in
        /// the constructor.
        /// </summary>
        private readonly IMediator m_mediator;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">Instruction entity id.</param>
        /// <param name="description">Instruction description.</param>
        /// <param name="name">The name of the service to install.</param>
        /// <param name="path">The service executable path to install.</param>
        /// <param name="startMode">The start mode of the service to install.</param>
        /// <param name="displayName">The display name of the service to install.</param>
        /// <param name="mediator">The mediator.</param>
        public InstallService(
            int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<string> path,
            IVariableVector<StartMode> startMode,
            IVariableVector<string> displayName,
            IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            Path = path;
            Name = name;
            StartMode = startMode;
            DisplayName = displayName;
        }

        [VectorSpec("The name of the service to install.", "Name", false)]
        public IVariableVector<string> Name { get; }

        [VectorSpec("The service executable path to install.", "Path", false)]
        public IVariableVector<string> Path { get; }

        [VectorSpec("The start mode of the service to install.", "StartMode", false)]
        public IVariableVector<StartMode> StartMode { get; }

        [VectorSpec("The display name of the service to install.", "DisplayName", false)]
        public IVariableVector<string> DisplayName { get; }

        /// <summary>
        /// Checkup.
        /// </summary>
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            // No pre-run validation is done; every check happens in ExecuteAsync.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sequence.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // All four vectors are resolved before the state query, so a value that fails to
            // resolve aborts the instruction even when the service already exists.
            string name = await Name.GetValueAsync(executionContext).ConfigureAwait(false);
            string path = await Path.GetValueAsync(executionContext).ConfigureAwait(false);
            StartMode startMode = await StartMode.GetValueAsync(executionContext).ConfigureAwait(false);
            string displayName = await DisplayName.GetValueAsync(executionContext).ConfigureAwait(false);

            var stateRequest = new ServiceGetStateRequest
            {
                ServiceName = name
            };
            // Errors from this query sit outside the try block below, so they reach the caller
            // unwrapped.
            var currentState = await m_mediator.Send(stateRequest).ConfigureAwait(false);

            executionContext.Trace($"Service '{name}' current state is '{currentState}'.");

            // Any state other than Uninstalled counts as installed, including Stopped. The
            // existing service's path, start mode and display name are not compared with the
            // inputs and are left as they are.
            if (currentState != ServiceState.Uninstalled)
            {
                executionContext.Trace($"Service '{name}' is already installed.");
                return;
            }

            try
            {
                var installRequest = new ServiceInstallRequest
                {
                    ServiceName = name,
                    ServiceDisplayName = displayName,
                    ServiceExecutablePath = path,
                    StartMode = startMode
                };
                await m_mediator.Send(installRequest).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Wraps any failure of the install request, keeping the original as the inner
                // exception and appending its Message after the word "because".
                throw new InstructionRuntimeException($"Service installation of '{name}' failed because {ex.Message}", ex);
            }

        }

    }
}
