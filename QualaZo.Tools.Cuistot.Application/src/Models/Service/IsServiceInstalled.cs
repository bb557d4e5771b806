/*
 * Defines an instruction that reports whether a service exists as a bool written to its Output
 * vector. ExecuteAsync resolves the service name, asks the mediator for its ServiceState and
 * traces it. It then writes true for every state except Uninstalled through ApplyOutputValueAsync
 * from the base class. The service is never changed, and CheckupAsync does nothing.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using MediatR;
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Service
{
    public class IsServiceInstalled : BaseInstructionWithOutput<bool>
    {
        /// <summary>
        /// Mediator used only for the state query.
        /// </summary>
        private readonly IMediator m_mediator;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entityId">Instruction entity id.</param>
        /// <param name="description">Instruction description.</param>
        /// <param name="name">The name of the service.</param>
        /// <param name="output">Tells if the service is installed (true) or not (false).</param>
        /// <param name="mediator">The mediator.</param>
        public IsServiceInstalled(
            int entityId,
            string description,
            IVariableVector<string> name,
            IVariableVector<bool> output,
            IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
            Output = output;
        }

        [VectorSpec("The name of the service.", "Name", false)]
        public IVariableVector<string> Name { get; }

        /// <summary>
        /// Overrides the output vector declared by BaseInstructionWithOutput&lt;bool&gt;, returning
        /// the one passed to the constructor.
        /// </summary>
        [VectorSpec("Tells if the service is installed (true) or not (false).", "Output", false)]
        public override IVariableVector<bool> Output { get; }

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
            // The name is resolved on every run, so a variable-backed name can point at a
            // different service each time.
            string resolvedName = await Name.GetValueAsync(executionContext).ConfigureAwait(false);

            var request = new ServiceGetStateRequest
            {
                ServiceName = resolvedName
            };
            var currentState = await m_mediator.Send(request).ConfigureAwait(false);

            executionContext.Trace($"Service '{resolvedName}' current status is '{currentState}'.");

            // Example: Stopped or Running yields true and Uninstalled yields false; no other
            // distinction between states is kept.
            bool serviceInstalled = currentState != ServiceState.Uninstalled;

            // Output is written only after the trace, and nothing is written if the state query
            // throws.
            await ApplyOutputValueAsync(executionContext, serviceInstalled).ConfigureAwait(false);

        }
    }
}
