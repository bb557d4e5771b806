/*
 * Defines the abstract base for instruction factories, with helpers that look up an argument by
 * case-insensitive key.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    public abstract class InstructionFactory : IInstructionFactory
    {
        protected InstructionFactory()
        {
        }

        public abstract IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments);

        protected string GetOptionalArgument(string argName, IDictionary<string, string> arguments, string defaultValue = null)
        {
            // Linear scan with invariant case-insensitive comparison; among keys differing only in
            // case, the first enumerated wins.
            var res = arguments.FirstOrDefault(p => string.Equals(p.Key, argName, StringComparison.InvariantCultureIgnoreCase));
            // A missing key yields a default pair with null Value, so missing and null-valued keys
            // both return defaultValue.
            return res.Value ?? defaultValue;
        }

        protected string GetMandatoryArgument(string argName, IDictionary<string, string> arguments, System.Type instruction)
        {
            var res = arguments.FirstOrDefault(p => string.Equals(p.Key, argName, StringComparison.InvariantCultureIgnoreCase));
            // An empty string is returned; only a missing key or null value throws, and a null
            // type shows an empty name.
            if (res.Value == null)
            {
                throw new Exceptions.InstructionArgumentMissingException($"The mandatory argument '{argName}' was not found for instruction '{instruction?.Name}'.", argName);
            }

            return res.Value;
        }
    }
}
