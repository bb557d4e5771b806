/*
 * Documents the InstallService instruction and builds it from Name, Path, StartMode and
 * DisplayName vectors read after the argument check on the InstallService specifications.
 * StartMode is the only one typed with an enumeration, StartMode from the Enumerations namespace;
 * the rest are strings. The injected mediator is passed to each InstallService built.
 */
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Service;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class InstallServiceInstructionFactory : InstructionFactory
    {
        /// <summary>
        /// Shared by every InstallService this factory builds.
        /// </summary>
        private readonly IMediator m_mediator;

        public InstallServiceInstructionFactory(IMediator mediator)
        {
            m_mediator = mediator;
        }

        public const string Documentation = "This instruction will install a service.";
        public const string Name = "InstallService";

        /// <summary>
        /// The four keys are the same names read in CreateInstruction and listed in the signature;
        /// all three must change together.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ArgumentDescription = new Dictionary<string, string>()
        {
            { "Name", "The name of the service to install." },
            { "Path", "The path of the service to install." },
            { "StartMode", "The start mode of the service to install." },
            { "DisplayName", "The display name of the service to install." }
        };

        /// <summary>
        /// Evaluates to InstallService "Description" Name: Path: StartMode: DisplayName:.
        /// </summary>
        public static readonly IReadOnlyCollection<string> Signatures = new List<string>
        {
            $"{InstallServiceInstructionFactory.Name} \"Description\" Name: Path: StartMode: DisplayName:"
        };

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<InstallService>();
            InstructionFactoryHelpers.CheckFactoryArguments<InstallService>(vectorArgs, arguments);

            var name = InstructionFactoryHelpers.GetVariableVector<string, InstallService>(vectorArgs, arguments, "Name");
            var path = InstructionFactoryHelpers.GetVariableVector<string, InstallService>(vectorArgs, arguments, "Path");
            // Here StartMode names both the key and the enumeration used as the vector's type
            // argument.
            var startMode = InstructionFactoryHelpers.GetVariableVector<StartMode, InstallService>(vectorArgs, arguments, "StartMode");
            var displayName = InstructionFactoryHelpers.GetVariableVector<string, InstallService>(vectorArgs, arguments, "DisplayName");

            return new InstallService(id, instructionDisplayName, name, path, startMode, displayName, m_mediator);
        }
    }
}
