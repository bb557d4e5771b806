/*
 * Instruction that asks the mediator for the local machine's name and hands it to the output
 * vector. There is nothing to check ahead of time, so CheckupAsync completes at once. ExecuteAsync
 * sends a GetComputerNameRequest, traces the answer and passes it to the base class's
 * ApplyOutputValueAsync.
 */
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Models.Host
{
    public class GetComputerName: BaseInstructionWithOutput<string>
    {
        private readonly IMediator m_mediator;

        [VectorSpec("The computer name.", nameof(Output))]
        public override IVariableVector<string> Output { get; }

        public GetComputerName(int entityId, string description, IVariableVector<string> output, IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            Output = output;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var resolvedComputerName = await m_mediator.Send(new GetComputerNameRequest()).ConfigureAwait(false);
            // The trace runs before the value is applied, so the log shows the resolved name even
            // if applying the output then fails.
            executionContext.Trace($"Current local machine name is '{resolvedComputerName}'.");
            await ApplyOutputValueAsync(executionContext, resolvedComputerName).ConfigureAwait(false);
        }
    }
}
