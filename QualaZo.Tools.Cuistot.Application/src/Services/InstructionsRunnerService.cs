/*
 * Walks a tree of instruction sections depth first and runs each leaf instruction, publishing
 * progress, start, finish and variable-scope notifications through the mediator as it goes.
 * ExecuteRecipeAsync starts at the context's root section. ExecuteSection enters a variable scope,
 * checks the section and executes it unless in dry run, then recurses into child sections or hands
 * other children to ExecuteInstruction. The shared IRunnerContext carries a running execution
 * index that each visited node advances, and this index is compared with ResumeIndex to skip work
 * up to the resume point. Exceptions caught in either method that are not InstructionException are
 * wrapped in UnknownInstructionException before leaving it.
 */
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Services
{
    public class InstructionsRunnerService : IInstructionsRunnerService
    {
        /// <summary>
        /// Log named after this class, used for run-level messages; per-node messages go through
        /// the execution-context wrapper instead.
        /// </summary>
        private readonly ILog m_log;

        private readonly IMediator m_mediator;

        private readonly IInstructionExecutionContextFactory m_instructionExecutionContextFactory;

        /// <summary>
        /// Source of every notification's UTC timestamp.
        /// </summary>
        private readonly IDateTimeProvider m_dateTimeProvider;

        public InstructionsRunnerService(
            ILogger logger,
            IMediator mediator,
            IInstructionExecutionContextFactory instructionExecutionContextFactory,
            IDateTimeProvider dateTimeProvider)
        {
            m_log = logger.GetLog(nameof(InstructionsRunnerService));
            m_mediator = mediator;
            m_instructionExecutionContextFactory = instructionExecutionContextFactory;
            m_dateTimeProvider = dateTimeProvider;
        }

        /// <summary>
        /// The whole run, including resume skipping and abort handling, happens inside the single
        /// ExecuteSection call on context.Root, and any exception it raises propagates to the
        /// caller.
        /// </summary>
        public async Task ExecuteRecipeAsync(
            IRunnerContext context,
            CancellationToken cancellationToken = default)
        {
            m_log.Information($"Starting package '{context.PackageId}' execution '{context.PackageExecutionId}'.");

            // A resume index of zero gets no resume message, but the skip tests below still
            // compare against it.
            if (context.ResumeIndex != 0)
            {
                m_log.Information($"Package execution '{context.PackageExecutionId}' is resuming at index '{context.ResumeIndex}'...");
            }

            await ExecuteSection(context, context.Root).ConfigureAwait(false);
        }

        /// <summary>
        /// Publishes an entered-scope notification named after the section; ExecuteSection pairs it
        /// with ExitVariableScope in a finally block, so each entered scope is exited even when a
        /// child throws or the section returns early.
        /// </summary>
        private async Task EnterVariableScope(
            IRunnerContext context,
            string scope)
        {
            m_log.Trace($"Entering variable vector scope '{scope}' at package execution '{context.PackageExecutionId}'.");

            await m_mediator.Publish(
                    new PackageInstructionExecutionVectorEnteredScopeNotification
                    {
                        EntityId = context.PackageId,

                        PackageExecutionId = context.PackageExecutionId,

                        Scope = scope,

                        TimeStampUtc = m_dateTimeProvider.UtcNow
                    })
                .ConfigureAwait(false);
        }

        private async Task ExecuteInstruction(
            IRunnerContext context,
            IInstruction instruction)
        {
            // Resume rule: an instruction whose index is at or below ResumeIndex is counted but
            // not run, with no notifications. With ResumeIndex 5, every instruction at an index up
            // to 5 is passed over and index 6 is the first to execute.
            if (context.ExecutionIndex <= context.ResumeIndex)
            {
                m_log.Trace($"Skipping instruction '{instruction.EntityId}', because index '{context.ExecutionIndex}' is smaller than, or equal to, resuming index '{context.ResumeIndex}' at package execution '{context.PackageExecutionId}'.");

                // The index still advances so that later nodes keep the same numbering they would
                // get in a full run.
                context.IncrementIndex();

                return;
            }

            // Initial value is set even before "starting" the instruction.
            await m_mediator.Publish(
                    new PackageExecutionProgressedNotification
                    {
                        NewProgress = 100.0 / context.TotalInstructions * context.ExecutionIndex,

                        PackageExecutionId = context.PackageExecutionId,

                        TimeStampUtc = m_dateTimeProvider.UtcNow
                    })
                .ConfigureAwait(false);

            // The package progress published just above is 100.0 / TotalInstructions *
            // ExecutionIndex, computed in floating point, so index 10 of 40 gives 25.0 and the
            // work of the instruction about to run is not yet counted. The wrapper created here
            // belongs to this instruction and is disposed when it finishes or throws.
            using (var wrapper = m_instructionExecutionContextFactory.CreateContext(context, instruction))
            {
                wrapper.Trace($"Entering instruction '{instruction.Description}'.");

                await m_mediator.Publish(
                        new PackageInstructionExecutionStartedNotification
                        {
                            EntityId = context.PackageId,

                            PackageExecutionId = context.PackageExecutionId,

                            Description = instruction.Description,

                            InstructionId = instruction.EntityId,

                            TimeStampUtc = m_dateTimeProvider.UtcNow
                        })
                    .ConfigureAwait(false);

                try
                {
                    try
                    {
                        // Instruction progress goes to 0 and then to 100 only on success; a
                        // failure skips the 100 update.
                        await wrapper.SetProgressAsync(instruction, 0.0).ConfigureAwait(false);
                        // Checkup runs even in dry run, so a dry run still checks each
                        // instruction; these awaits use ConfigureAwait(true) and resume on the
                        // captured context, if any, unlike the other awaits here.
                        await instruction.CheckupAsync(wrapper).ConfigureAwait(true);

                        if (context.Mode != RunMode.DryRun)
                        {
                            await instruction.ExecuteAsync(wrapper).ConfigureAwait(true);
                        }

                        await wrapper.SetProgressAsync(instruction, 100.0).ConfigureAwait(false);

                    }
                    catch (InstructionException instructionException)
                    {
                        // Known instruction failures are logged as warnings and rethrown
                        // unchanged, keeping their type and stack.
                        wrapper.Warning(
                            $"First chance of instruction exception. Instruction '{instruction.Description}' execution failed with message '{instructionException.Message}'.");

                        throw;
                    }
                    catch (Exception unexpectedException)
                    {
                        wrapper.Warning(
                            $"First chance of unknown exception. Instruction '{instruction.Description}' execution failed with message '{unexpectedException.Message}'.");

                        // Any other exception is wrapped in UnknownInstructionException, with the
                        // original kept as the inner exception and its message copied into the new
                        // one.
                        throw new UnknownInstructionException($"Unexpected error. (innerException={unexpectedException.Message})", unexpectedException);
                    }
                }
                finally
                {
                    // Runs whether the instruction succeeded or failed, so each started
                    // notification gets a finished one; InstructionIndex is the index before the
                    // increment below.
                    await m_mediator.Publish(
                            new PackageInstructionExecutionFinishedNotification
                            {
                                EntityId = context.PackageId,

                                PackageExecutionId = context.PackageExecutionId,

                                InstructionId = instruction.EntityId,

                                InstructionIndex = context.ExecutionIndex,

                                TimeStampUtc = m_dateTimeProvider.UtcNow
                            })
                        .ConfigureAwait(false);

                    // The index advances even on failure, so a failed instruction still occupies
                    // its slot.
                    context.IncrementIndex();

                    wrapper.Trace($"Exiting instruction '{instruction.Description}'. Current execution index is '{context.ExecutionIndex}'.");
                }
            }
        }

        private async Task ExecuteSection(
            IRunnerContext context,
            IInstructionSection section)
        {
            // Number of descendants as counted by the section, used both to test whether the whole
            // subtree can be skipped and to move the index past it.
            var numberOfChildren = section.CountChildrenRecursive();

            // Whole-subtree skip, with no scope or start notifications. Example: ExecutionIndex 3
            // with 4 descendants gives 7; ResumeIndex 8 skips the section, while ResumeIndex 7
            // enters it and lets the per-instruction test skip the children already done.
            if (context.ExecutionIndex + numberOfChildren < context.ResumeIndex)
            {
                m_log.Trace($"Skipping section '{section.EntityId}', because index of last section's child '{context.ExecutionIndex + numberOfChildren}' is smaller than the index to resume {context.ResumeIndex} at package execution '{context.PackageExecutionId}'.");

                context.IncrementIndexBySection(numberOfChildren);

                return;
            }

            // The scope name is the section's EntityId as text, reused for the exit notification
            // so the pair matches.
            var sectionScope = $"{section.EntityId}";

            await EnterVariableScope(context, sectionScope).ConfigureAwait(false);

            try
            {
                using (var wrapper = m_instructionExecutionContextFactory.CreateContext(context, section))
                {
                    wrapper.Trace($"Entering section '{section.Description}'.");

                    await m_mediator.Publish(
                            new PackageInstructionExecutionStartedNotification
                            {
                                EntityId = context.PackageId,

                                PackageExecutionId = context.PackageExecutionId,

                                Description = section.Description,

                                InstructionId = section.EntityId,

                                TimeStampUtc = m_dateTimeProvider.UtcNow
                            })
                        .ConfigureAwait(false);

                    try
                    {
                        try
                        {
                            // The section's own checkup and execute run before any child; in dry
                            // run only the checkup is done.
                            await section.CheckupAsync(wrapper).ConfigureAwait(true);

                            if (context.Mode != RunMode.DryRun)
                            {
                                await section.ExecuteAsync(wrapper).ConfigureAwait(true);
                            }
                        }
                        catch (ConditionsNotMetInstructionException conditionsNotMetException)
                        {
                            wrapper.Trace($"Section '{section.Description}' has been skipped because conditions to run it have not been met. Because {conditionsNotMetException.Message}");

                            // Conditions not met, but continue execution on other sections.
                            context.IncrementIndexBySection(numberOfChildren);

                            // Returning here still runs the finally blocks below: unless aborted,
                            // a finished notification is published and the index advances by one
                            // more, and the variable scope is exited.
                            return;
                        }

                        // Progress 0 is set only after the section's own checks passed, so a
                        // section skipped for unmet conditions reports no progress.
                        await wrapper.SetProgressAsync(section, 0.0).ConfigureAwait(false);

                        foreach (var instruct in section.Children)
                        {
                            // Children run in order and share the same context and index; child
                            // sections recurse through this method.
                            if (instruct is IInstructionSection childSection)
                            {
                                await ExecuteSection(context, childSection).ConfigureAwait(false);
                            }
                            else
                            {
                                await ExecuteInstruction(context, instruct).ConfigureAwait(false);
                            }

                            // The abort flag is read only between children, so a running child
                            // finishes or throws before the section stops. Returning leaves
                            // progress below 100 and, through the finally below, suppresses this
                            // section's finished notification; each enclosing section sees the
                            // flag in turn and stops too.
                            if (context.AbortExecFlag)
                            {
                                m_log.Trace($"Abort execution flag is set. Aborting section execution. Current execution index is '{context.ExecutionIndex}'.");

                                return;
                            }
                        }

                        await wrapper.SetProgressAsync(section, 100.0).ConfigureAwait(false);
                    }
                    catch (InstructionException)
                    {
                        // InstructionExceptions from checks or children pass through unchanged, so
                        // nested sections do not wrap them again at each level.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // Other exceptions are wrapped with the original kept as the inner
                        // exception.
                        throw new UnknownInstructionException($"Unexpected error. (innerException={exception.Message})", exception);
                    }
                    finally
                    {
                        // Only skip instruction completion on package execution abort, because nothing happened.
                        if (!context.AbortExecFlag)
                        {
                            // A section's finished notification follows those of all its children,
                            // and its InstructionIndex is the index after them, so the section
                            // takes the slot after its last descendant.
                            await m_mediator.Publish(
                                    new PackageInstructionExecutionFinishedNotification
                                    {
                                        EntityId = context.PackageId,

                                        PackageExecutionId = context.PackageExecutionId,

                                        InstructionId = section.EntityId,

                                        InstructionIndex = context.ExecutionIndex,

                                        TimeStampUtc = m_dateTimeProvider.UtcNow
                                    })
                                .ConfigureAwait(false);

                            context.IncrementIndex();
                        }

                        wrapper.Trace($"Exiting section {section.Description}'. Current execution index is '{context.ExecutionIndex}'.");
                    }
                }
            }
            finally
            {
                // Published even when the section throws or aborts, matching the
                // EnterVariableScope call above; a section skipped by the resume test never
                // entered a scope and never reaches here.
                await ExitVariableScope(context, sectionScope).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Mirror of EnterVariableScope, publishing the exited-scope notification for the same
        /// scope name.
        /// </summary>
        private async Task ExitVariableScope(
            IRunnerContext context,
            string scope)
        {
            m_log.Trace($"Exiting vector variable scope '{scope}' at package execution '{context.PackageExecutionId}'.");

            await m_mediator.Publish(
                    new PackageInstructionExecutionVectorExitedScopeNotification
                    {
                        EntityId = context.PackageId,

                        PackageExecutionId = context.PackageExecutionId,

                        Scope = scope,

                        TimeStampUtc = m_dateTimeProvider.UtcNow
                    })
                .ConfigureAwait(false);
        }
    }
}
