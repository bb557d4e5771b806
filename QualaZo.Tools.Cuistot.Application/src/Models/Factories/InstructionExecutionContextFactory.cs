/*
 * Creates InstructionExecutionContext objects that pair a runner context and an instruction with
 * five services injected once: logger, mediator, configuration options, date-time provider and
 * vector repository. Each CreateContext call builds a new context but gives it the same five
 * service instances.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.ValueObjects;
using MediatR;
using Microsoft.Extensions.Options;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class InstructionExecutionContextFactory : IInstructionExecutionContextFactory
    {
        private readonly IOptions<Configuration> m_configuration;
        private readonly IDateTimeProvider m_dateTimeProvider;
        private readonly ILogger m_logger;
        private readonly IMediator m_mediator;
        private readonly IVectorRepository m_vectorRepository;

        public InstructionExecutionContextFactory(
            ILogger logger,
            IMediator mediator,
            IDateTimeProvider dateTimeProvider,
            IVectorRepository vectorRepository,
            IOptions<Configuration> configuration)
        {
            m_logger = logger;
            m_mediator = mediator;
            m_dateTimeProvider = dateTimeProvider;
            m_vectorRepository = vectorRepository;
            m_configuration = configuration;
        }

        public InstructionExecutionContext CreateContext(IRunnerContext context, IInstruction instruction)
        {
            // The arguments go in the order context, instruction, logger, mediator, configuration,
            // date-time provider, vector repository, which differs from the constructor's
            // parameter order.
            return new InstructionExecutionContext(context, instruction, m_logger, m_mediator, m_configuration, m_dateTimeProvider, m_vectorRepository);
        }
    }
}
