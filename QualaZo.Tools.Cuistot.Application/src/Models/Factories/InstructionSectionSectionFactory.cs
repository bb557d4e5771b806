/*
 * Builds an instruction section from an id and a name for the builder's "InstructionSection" key
 * lookup.
 */
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Section;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class InstructionSectionSectionFactory : IInstructionSectionFactory
    {
        /// <inheritdoc />
        public IInstructionSection CreateInstructionSection(
            int id,
            string instructionSectionName,
            string condition = null,
            List<string> arguments = null)
        {
            // The section is built from id and name alone.
            return new InstructionSection(id, instructionSectionName);
        }
    }
}
