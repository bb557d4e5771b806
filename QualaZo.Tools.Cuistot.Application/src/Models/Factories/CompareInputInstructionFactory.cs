/*
 * Builds a CompareInput instruction, first rewriting a shorthand key named after a CompareType
 * value into explicit Type, Comparing and Invert entries. Input is read first, then the
 * CompareType names are scanned, then the check runs and the remaining vectors are read, so the
 * rewrite is in place before either.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Comparison;
using QualaZo.Tools.Cuistot.Application.Models.Variable;
using System;
using System.Collections.Generic;
using static QualaZo.Tools.Cuistot.Application.Models.Comparison.CompareInput;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public class CompareInputInstructionFactory : InstructionFactory
    {
        public CompareInputInstructionFactory() { }

        public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
        {
            var vectorArgs = InstructionFactoryHelpers.GetVectorSpecifications<CompareInput>();

            var input = InstructionFactoryHelpers.GetVariableVector<string, CompareInput>(vectorArgs, arguments, "Input");

            // Check Type
            foreach (var t in Enum.GetNames(typeof(CompareType)))
            {
                // Names are tried in enum declaration order with a case-insensitive key match, and
                // the first one found wins; for each name the plain key is tried before the "not"
                // form.
                var tVal = GetOptionalArgument(t, arguments);
                if (tVal != null)
                {
                    // Add, unlike the indexer used for Comparing, throws on a standard Dictionary
                    // if Type already exists; the caller's dictionary is changed in place.
                    arguments.Add("Type", t);
                    arguments["Comparing"] = tVal;
                    break;
                }

                tVal = GetOptionalArgument("not" + t, arguments);

                if (tVal != null)
                {
                    arguments.Add("Type", t);
                    arguments["Comparing"] = tVal;
                    // Example: a key "notX" with value "v", where X is a CompareType name, yields
                    // Type=X, Comparing=v, Invert=True.
                    arguments.Add("Invert", "True");
                    break;
                }
            }

            InstructionFactoryHelpers.CheckFactoryArguments<CompareInput>(vectorArgs, arguments);

            var type = InstructionFactoryHelpers.GetVariableVector<CompareType, CompareInput>(vectorArgs, arguments, "Type");
            var invert = InstructionFactoryHelpers.GetVariableVector<bool, CompareInput>(vectorArgs, arguments, "Invert");
            var comparing = InstructionFactoryHelpers.GetVariableVector<string, CompareInput>(vectorArgs, arguments, "Comparing");
            var output = InstructionFactoryHelpers.GetVariableVector<bool, CompareInput>(vectorArgs, arguments, "Output");

            return new CompareInput(id, instructionDisplayName, input, comparing, type, output, invert);
        }
    }
}
