using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Variable;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <summary>
    /// Methods used recurrently by all instruction's factories.
    /// These methods are used for argument's check and specification reading
    /// </summary>
    public static class InstructionFactoryHelpers
    {
        /// <summary>
        /// All the properties of the instruction type, except EntityId and Description, need to have the vectorSpec Attribute.
        /// Then derive the VectorSpecifications from the attribute and target type.
        /// </summary>
        /// <typeparam name="T">A class that implements IInstruction</typeparam>
        public static List<VectorSpec> GetVectorSpecifications<T>() where T : IInstruction
        {
            var vectorSpecifications = new List<VectorSpec>();

            foreach (var prop in typeof(T).GetProperties())
            {
                if (string.Equals(
                        "EntityId",
                        prop.Name) ||
                    string.Equals(
                        "Description",
                        prop.Name))
                {
                    continue;
                }

                if (!(Attribute.GetCustomAttribute(prop, typeof(VectorSpecAttribute)) is VectorSpecAttribute specAttr))
                {
                    throw new InstructionVectorSpecificationMissingException(
                        $"The mandatory specification for Vector '{prop.Name}' was not found in instruction '{typeof(T)}'.",
                        prop.Name);
                }

                var spec = specAttr.GetSpec();

                foreach (var constraintAttr in (VectorConstraintAttribute[])Attribute.GetCustomAttributes(
                             prop,
                             typeof(VectorConstraintAttribute)))
                {
                    spec.Constraints.Add(constraintAttr.GetConstraint());
                }

                vectorSpecifications.Add(spec);
            }

            return vectorSpecifications;
        }

        /// <summary>
        /// Returns VariableVector by VectorSpec and arguments
        /// </summary>
        /// <typeparam name="TU">Type of Vector. For example, for vectorSpecification Output would
        /// be a VariableVector{Bool}</typeparam>
        /// <typeparam name="T">The type of the factory that the vector was called in</typeparam>
        public static IVariableVector<TU> GetVariableVector<TU, T>(this List<VectorSpec> specifications, IDictionary<string, string> arguments, string argName) where T : IInstruction
        {
            // Find the corresponding argName specification
            var vectorSpecification = specifications.FirstOrDefault(spec => string.Equals(spec.Name, argName, StringComparison.Ordinal));

            if (vectorSpecification == null)
            {
                throw new InstructionVectorSpecificationMissingException(
                    $"The specification for the argument '{argName}' was not found for instruction '{typeof(T)}.",
                    argName);
            }

            var valueAtRest = CheckSpecAndGetValueAtRest<T>(vectorSpecification, arguments);

            // Convert the variable at rest to variable vector
            var variableVector = new VariableVector<TU>(valueAtRest, vectorSpecification);
            return variableVector;
        }

        public static void CheckFactoryArguments<T>(this List<VectorSpec> specifications, IDictionary<string, string> arguments) where T : IInstruction
        {
            foreach (var spec in specifications)
            {
                CheckSpecAndGetValueAtRest<T>(spec, arguments);
            }
        }

        private static string CheckSpecAndGetValueAtRest<T>(VectorSpec specification, IDictionary<string, string> arguments) where T : IInstruction
        {
            if (arguments == null)
            {
                throw new InstructionArgumentMissingException("The arguments cannot be null .", specification.Name);
            }

            var found = arguments.TryGetValue(specification.Name, out string valueAtRest);
            if (specification.Optional && !found)
            {
                valueAtRest = specification.DefaultValue;
            }

            if (!specification.Optional && !found)
            {
                // A mandatory argument without a value cannot fall back on a default value
                throw new InstructionArgumentMissingException(
                    $"The mandatory specification '{specification.Name}' was not found for instruction '{typeof(T)}'.",
                    specification.Name);
            }

            if (valueAtRest == null)
            {
                throw new InstructionArgumentInvalidException(
                    $"The argument '{specification.Name}' value cannot be null.",
                    specification.Name);
            }

            // If the not assignable flag was raised, throw if an assignation is detected
            if (specification.NotAssignable && valueAtRest.StartsWith("$"))
            {
                throw new InstructionArgumentInvalidException(
                    $"The argument '{specification.Name}' value cannot be a variable assignation. According to the specification found for instruction '{typeof(T)}', this argument is Not Assignable.",
                    specification.Name);
            }

            // The output must be a variable name (starting with $), not a path or a literal value.
            if (string.Equals(specification.Name, "Output", StringComparison.OrdinalIgnoreCase) && !valueAtRest.StartsWith("$"))
            {
                throw new InstructionArgumentInvalidException($"The output argument is malformed. Must be a variable name (start with $) for instruction '{typeof(T)}'", specification.Name);
            }
            return valueAtRest;
        }
    }
}
