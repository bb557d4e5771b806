/*
 * Section whose children are skipped or run depending on a list of boolean arguments and a
 * condition type. Each argument is either a literal such as "true" or a variable reference
 * starting with '$', resolved through the execution context and parsed as a boolean.
 * VerifySectionConditionAsync returns true when the section must be skipped.
 * InstructionSection.CheckupAsync turns that into a ConditionsNotMetInstructionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;

namespace QualaZo.Tools.Cuistot.Application.Models.Section
{
    public class ConditionalSection: InstructionSection
    {
        public const string SectionName = "Section";
        public const string ConditionArgumentName = "Condition";

        public readonly List<string> Arguments;
        public readonly ConditionType Type;

        public ConditionalSection(int entityId, string description, ConditionType type, List<string> arguments)
            : base(entityId, description)
        {
            Arguments = arguments;
            Type = type;
        }

        protected override async Task<bool> VerifySectionConditionAsync(IInstructionExecutionContext executionContext)
        {
            var parsedArguments = new List<bool>();

            foreach(var argument in Arguments)
            {
                // The whole argument, '$' included, is passed to GetVariableValueAsync. The
                // resolved text must parse as a bool; bool.TryParse ignores case and surrounding
                // whitespace, so " True " is accepted.
                if (argument.StartsWith("$"))
                {
                    var resolvedArgument = await executionContext.GetVariableValueAsync(argument);
                    if (!bool.TryParse(resolvedArgument, out var parsedBoolean)) throw new InstructionArgumentInvalidException("Invalid argument of conditional section could not be parsed.", resolvedArgument);
                    parsedArguments.Add(parsedBoolean);
                    continue;
                }

                if (!bool.TryParse(argument, out var parsed)) throw new InstructionArgumentInvalidException("Invalid argument of conditional section could not be parsed.", argument);
                parsedArguments.Add(parsed);
            }

            var result = false;
            // The result means skip, so each type is the inverse of its name. IfAll skips unless
            // all are true, IfAny skips when none is true, NotIfAll skips when all are true, and
            // NotIfAny skips when any is true. For [true, false], IfAll and NotIfAny skip while
            // IfAny and NotIfAll run. An empty list makes IfAny and NotIfAll skip.
            switch (Type)
            {
                case ConditionType.NotIfAll:
                    result = parsedArguments.TrueForAll(p => p);
                    break;
                case ConditionType.IfAll:
                    result = !parsedArguments.TrueForAll(p => p);
                    break;
                case ConditionType.IfAny:
                    result = !parsedArguments.Exists(p => p);
                    break;
                case ConditionType.NotIfAny:
                    result = parsedArguments.Any(p => p);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(Type), Type, null);
            }

            executionContext.Trace($"Conditional section of type {Type} {(result ? "will be skipped" : "will not be skipped")}.");

            return result;
        }

        public enum ConditionType
        {
            IfAll,
            IfAny,
            NotIfAll,
            NotIfAny
        }
    }
}
