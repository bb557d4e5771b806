/*
 * Shuts down the host. ExecuteAsync resolves timeout, force and conditional from the execution
 * context and may skip the shutdown based on the context's RebootOrShutdown flag. Otherwise it
 * requests a pause on the context and sends a shutdown request through the mediator. CheckupAsync
 * does nothing.
 */
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Host
{
    /// <summary>
    /// This class represents an instruction to Shutdown a computer.
    /// </summary>
    /// <remarks>
    /// If <see cref="Conditional"/> is set, the shutdown will only be performed if the execution <see cref="IInstructionExecutionContext"/> RebootOrShutdown flag is set.
    /// </remarks>
    public class Shutdown : BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("A bool that represents whether the shutdown will be performed only if the execution context RebootOrShutdown flag is set.", true, "false", false, nameof(Conditional))]
        public IVariableVector<bool> Conditional { get; }

        [VectorSpec("A bool that represents whether the shutdown will be forced or not.", true, "false", false, nameof(Force))]
        public IVariableVector<bool> Force { get; }

        [VectorSpec("A number that indicates the seconds to be waited before initiating the shutdown.", true, "0", false, nameof(Timeout))]
        public IVariableVector<int> Timeout { get; }

        public Shutdown(int entityId, string description, IMediator mediator, IVariableVector<int> timeout, IVariableVector<bool> force, IVariableVector<bool> conditional)
            : base(entityId, description)
        {
            m_mediator = mediator;

            Timeout = timeout;
            Force = force;
            Conditional = conditional;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // All three values are read before the skip decision, so a resolution failure stops
            // the instruction even when the shutdown would have been skipped.
            int timeout = await Timeout.GetValueAsync(executionContext).ConfigureAwait(false);
            bool force = await Force.GetValueAsync(executionContext).ConfigureAwait(false);
            bool conditional = await Conditional.GetValueAsync(executionContext).ConfigureAwait(false);

            // Force overrides Conditional: with force true the flag is ignored, and with
            // conditional false it is ignored too. Only force false, conditional true and an unset
            // flag skip. For example, force false, conditional true and flag false returns here
            // without shutting down.
            if (!force && conditional && !executionContext.GetRebootOrShutdownFlag())
            {
                executionContext.Trace("Host will not be shutdown because the RebootOrShutdown flag is not set and not forced.");
                return;
            }

            // The pause is requested only on the path that goes on to shut down, and before the
            // shutdown request is sent.
            executionContext.RequestPause();

            executionContext.Information($"Host will {(force ? "be forced to" : "not be forced to")} shutdown in timeout {timeout} sec.");

            // Timeout is in seconds, as the log line states, and is passed with force unchanged.
            // No range check is made, so a negative value reaches the handler as is.
            await m_mediator.Send(new ShutdownRequest {Timeout = timeout, Force = force}).ConfigureAwait(false);
        }
    }
}
