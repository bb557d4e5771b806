/*
 * Validates a condition name and an argument list and turns them into a ConditionalSection,
 * throwing InstructionArgumentInvalidException on bad input.
 */
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Section;
using System;
using System.Collections.Generic;
using static QualaZo.Tools.Cuistot.Application.Models.Section.ConditionalSection;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class ConditionalSectionSectionFactory : IInstructionSectionFactory
    {
        public IInstructionSection CreateInstructionSection(int id, string description, string condition = null, List<string> arguments = null)
        {
            if (condition == null || arguments == null)
            {
                // The check above tests null but this message tests empty, so a null condition
                // with arguments set gives "condition " with a trailing space; an empty condition
                // passes the check and fails the parse below.
                string message = $"{(string.IsNullOrEmpty(condition) ? "condition" : "")} {(arguments == null ? "arguments" : "")}";
                throw new InstructionArgumentInvalidException($"At least one of the necessary arguments of the '{ConditionalSection.SectionName}' of type '{ConditionalSection.ConditionArgumentName}' was invalid.", message);
            }
            // This Enum.TryParse overload is case-sensitive and also accepts numeric strings.
            if (!Enum.TryParse<ConditionType>(condition, out ConditionType conditionNum))
            {
                throw new InstructionArgumentInvalidException($"The value '{condition}' is not acceptable for argument '{ConditionalSection.ConditionArgumentName}' in instruction '{ConditionalSection.SectionName}'.", ConditionalSection.ConditionArgumentName);
            }
            return new ConditionalSection(id, description, conditionNum, arguments);
        }
    }
}
