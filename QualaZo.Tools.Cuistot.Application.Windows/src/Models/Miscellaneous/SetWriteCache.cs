/*
 * Brings the write cache of one volume to a wanted on or off state. ExecuteAsync resolves the
 * volume path and the wanted state, queries the current state through the mediator and always logs
 * it. It sends a set request for the same volume only when the two states differ.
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
    public class SetWriteCache : BaseInstruction
    {
        private readonly IMediator m_mediator;

        /// <summary>
        /// The volume must be given as a device path of a single uppercase drive letter, such as
        /// \\.\C:, and that same string is used for both the query and the set request.
        /// </summary>
        [StringVectorConstraint(@"^\\\\.\\[A-Z]:$")]
        [VectorSpec("The volume path.", nameof(DrivePath))]
        public IVariableVector<string> DrivePath { get; }

        [VectorSpec("The write cache expected state (True= enabled, False= disabled)", nameof(Enabled))]
        public IVariableVector<bool> Enabled { get; }

        public SetWriteCache(int entityId,
                                        string description,
                                        IVariableVector<string> drivePath,
                                        IVariableVector<bool> enabled,
                                        IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            DrivePath = drivePath;
            Enabled = enabled;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string resolvedDrivePath = await DrivePath.GetValueAsync(executionContext).ConfigureAwait(false);
            bool resolvedEnabled = await Enabled.GetValueAsync(executionContext).ConfigureAwait(false);
            // Query and set use the same resolved path, so both act on the same volume.
            bool currentEnabled = await m_mediator.Send(new IsWriteCacheEnabledRequest { DrivePath = resolvedDrivePath }).ConfigureAwait(false);

            // The current state is logged on every run, even when no change follows.
            executionContext.Information($"Write cache on '{resolvedDrivePath}' is currently '{(currentEnabled ? "ENABLED" : "DISABLED")}'.");

            // A matching state leaves the volume untouched and produces no second message.
            if (currentEnabled != resolvedEnabled)
            {
                await m_mediator.Send(new SetWriteCacheRequest()
                {
                    DrivePath = resolvedDrivePath,
                    Enabled = resolvedEnabled
                }).ConfigureAwait(false);

                executionContext.Information($"Write cache on '{resolvedDrivePath}' is now '{(resolvedEnabled ? "ENABLED" : "DISABLED")}'.");
            }
        }
    }
}
