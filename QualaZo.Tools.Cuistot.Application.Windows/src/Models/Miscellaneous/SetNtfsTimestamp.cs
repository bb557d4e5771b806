/*
 * Brings the NTFS timestamp setting to a wanted on or off state. ExecuteAsync reads the current
 * state through the mediator and sends a set request only when it differs from the resolved
 * Enabled value, so running it again does no further change.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc;
using MediatR;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous
{
    public class SetNtfsTimestamp : BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("The NTFS Timestamp expected state. (True= enabled, False= disabled)", nameof(Enabled))]
        public IVariableVector<bool> Enabled { get; }

        public SetNtfsTimestamp(int entityId,
                                                string description,
                                                IVariableVector<bool> enabled,
                                                IMediator mediator) : base(entityId, description)
        {
            // Mediator used both to query and to change the setting.
            m_mediator = mediator;
            Enabled = enabled;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            bool resolvedEnabled = await Enabled.GetValueAsync(executionContext).ConfigureAwait(false);
            // The current state is read fresh on every run rather than cached, so the comparison
            // below reflects the machine at execution time.
            bool currentEnabled = await m_mediator.Send(new IsNtfsTimestampEnabledRequest()).ConfigureAwait(false);

            // When the states already match, no set request is sent and the method returns after
            // an information message.
            if (currentEnabled == resolvedEnabled)
            {
                executionContext.Information($"NTFS Timestamp is already {(currentEnabled ? "ENABLED" : "DISABLED")}'. Nothing to do.");
                return;
            }

            await m_mediator.Send(new SetNtfsTimestampRequest()
            {
                Enabled = resolvedEnabled
            }).ConfigureAwait(false);

            // This message reports the requested value and relies on the set request having
            // completed without throwing.
            executionContext.Information($"NTFS Timestamp is now '{(resolvedEnabled ? "ENABLED" : "DISABLED")}'.");
        }
    }
}
