/*
 * Defines an instruction that sends a full dependency list for a service. ExecuteAsync resolves
 * the service name and a comma-separated dependency string, confirms through the mediator that the
 * service is installed, splits the string into names, and queries each named dependency in turn.
 * It sends one ServiceSetDependenciesRequest carrying the whole array only when every dependency
 * is installed, so a single missing dependency stops the run before any change is requested. An
 * empty string yields an empty array, which skips the per-dependency checks.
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
using System.Linq;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Service
{
    public class SetServiceDependencies : BaseInstruction
    {
        /// <summary>
        /// Mediator that carries the state queries for the service and for each dependency, plus
        /// the final set request.
        /// </summary>
        private readonly IMediator m_mediator;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">Instruction entity id.</param>
        /// <param name="description">Instruction description.</param>
        /// <param name="name">The name of the service to modify.</param>
        /// <param name="dependencies">List of comma-separated dependencies service names. To replace dependencies: `dependencies:"Service1,Service2,Service3,Service 4 Name with a Space,Service5"`. To clear dependencies: leave the depend empty `dependencies:""`. This method replace current dependencies. If the service currently has dependencies and they are not issued with this command, they will be lost.</param>
        /// <param name="mediator">The mediator.</param>
        public SetServiceDependencies(
            int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<string> dependencies,
            IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
            Dependencies = dependencies;
        }

        [VectorSpec("The name of the service to modify.", "Name", false)]
        public IVariableVector<string> Name { get; }

        [VectorSpec("List of comma-separated dependencies service names. To replace dependencies: `dependencies:\"Service1,Service2,Service3,Service 4 Name with a Space,Service5\"`. To clear dependencies: leave the depend empty `dependencies:\"\"`. This method replace current dependencies. If the service currently has dependencies and they are not issued with this command, they will be lost.", "Dependencies", false)]
        public IVariableVector<string> Dependencies { get; }

        /// <summary>
        /// Checkup.
        /// </summary>
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sequence.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string name = await Name.GetValueAsync(executionContext).ConfigureAwait(false);
            // The dependency string is resolved before the service check, so a resolution failure
            // aborts the run first.
            string dependencies = await Dependencies.GetValueAsync(executionContext).ConfigureAwait(false);

            var stateRequest = new ServiceGetStateRequest
            {
                ServiceName = name
            };
            var currentState = await m_mediator.Send(stateRequest).ConfigureAwait(false);

            executionContext.Trace($"Service '{name}' current state is '{currentState}'.");

            // The target service is checked before the string is parsed, so a missing service
            // fails even when the list is empty.
            if (currentState == ServiceState.Uninstalled)
            {
                throw new InstructionRuntimeException($"Service '{name}' doesn't exist therefore we can't modify its dependencies.");
            }

            // Splits on commas, drops empty pieces and strips double quotes from both ends of each
            // piece. Spaces are not trimmed and duplicates are kept. Example: Svc1,"Svc 2",,Svc3
            // gives Svc1, Svc 2 and Svc3, while A, B gives A and a name starting with a space.
            string[] dependencyServiceNames = dependencies.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(dependency => dependency.Trim('"')).ToArray();

            // Queries run one after another; the first Uninstalled dependency throws, and later
            // names are never checked.
            foreach (string dependencyServiceName in dependencyServiceNames)
            {
                var dependencyStateRequest = new ServiceGetStateRequest
                {
                    ServiceName = dependencyServiceName
                };

                var dependencyServiceState = await m_mediator.Send(dependencyStateRequest).ConfigureAwait(false);

                executionContext.Trace($"Service '{name}' dependency '{dependencyServiceName}' current state is '{dependencyServiceState}'.");

                if (dependencyServiceState == ServiceState.Uninstalled)
                {
                    throw new InstructionRuntimeException($"Service '{name}' dependency '{dependencyServiceName}' doesn't exist therefore we can't use it as a dependency.");
                }
            }

            // The parsed array is sent unchanged in a single request, only after all checks pass.
            // An empty array is sent as is when the input held no names.
            var getDependencyRequest = new ServiceSetDependenciesRequest
            {
                ServiceName = name,
                Dependencies = dependencyServiceNames
            };
            await m_mediator.Send(getDependencyRequest).ConfigureAwait(false);

        }
    }
}
