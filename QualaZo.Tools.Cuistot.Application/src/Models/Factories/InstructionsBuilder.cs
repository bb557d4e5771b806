/*
 * Turns a type key into an instruction or section by resolving a factory through one of two lookup
 * delegates and calling it. All three create methods share one error pattern. A null factory
 * becomes an InstructionMapperException naming the key, and instruction exceptions pass through
 * unchanged. An instruction exception held as the inner exception of another exception is
 * unwrapped and rethrown. Any other failure becomes an InstructionMapperException carrying the key
 * and the original message.
 */
using System;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;

namespace QualaZo.Tools.Cuistot.Application.Models.Factories
{
    /// <inheritdoc />
    public class InstructionsBuilder : IInstructionBuilder
    {
        /// <summary>
        /// A null result is reported as an unknown instruction type rather than dereferenced.
        /// </summary>
        private readonly Func<string, IInstructionFactory> m_getInstructionFactories;
        /// <summary>
        /// In the shown code this is only queried with the two fixed section keys, never with
        /// caller text.
        /// </summary>
        private readonly Func<string, IInstructionSectionFactory> m_getInstructionSectionFactories;

        public InstructionsBuilder(
            Func<string, IInstructionFactory> getInstructionFactories,
            Func<string, IInstructionSectionFactory> getInstructionSectionFactories)
        {
            m_getInstructionFactories = getInstructionFactories;
            m_getInstructionSectionFactories = getInstructionSectionFactories;
        }

        public IInstructionSection CreateConditionalInstructionSection(
             int id,
             string displayName,
             string condition,
             List<string> arguments)
        {
            // Unlike CreateInstructionSection, this path forwards condition and arguments to the
            // section factory.
            const string conditionalSectionTypeKey = "ConditionalSection";
            try
            {
                var factory = m_getInstructionSectionFactories.Invoke(conditionalSectionTypeKey);
                return factory == null
                    ? throw new InstructionMapperException(
                        $"Could not create the instruction: the section factory was not found for section type '{conditionalSectionTypeKey}'.",
                        conditionalSectionTypeKey)
                    : factory.CreateInstructionSection(id, displayName, condition, arguments);
            }
            catch (InstructionException)
            {
                // Rethrowing with a bare throw keeps the stack trace and keeps the general catch
                // below from wrapping it again.
                throw;
            }
            catch (Exception e)
            {
                // Only one level of wrapping is unwrapped; an InstructionException nested deeper
                // ends up inside the generic mapper message.
                if (e.InnerException is InstructionException instructionEx)
                {
                    throw instructionEx;
                }

                // The key, not the display name, goes into the exception so the failing type can
                // be reported.
                throw new InstructionMapperException(
                    $"Unexpected instruction '{conditionalSectionTypeKey}' mapper issue. {e.Message}.",
                    conditionalSectionTypeKey);
            }
        }

        /// <inheritdoc />
        public IInstruction CreateInstruction(
            int id,
            string type,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            try
            {
                // Any exception thrown by the lookup delegate itself goes through the same catch
                // blocks as a factory failure.
                var factory = m_getInstructionFactories.Invoke(type);
                // Arguments are passed on as given; each factory checks them against its vector
                // specifications.
                return factory == null
                    ? throw new InstructionMapperException(
                        $"Could not create the instruction: the instruction factory was not found for instruction type '{type}'.",
                        type)
                    : factory.CreateInstruction(id, instructionDisplayName, arguments);
            }
            catch (InstructionException)
            {
                throw;
            }
            catch (Exception e)
            {
                if (e.InnerException is InstructionException instructionEx)
                {
                    throw instructionEx;
                }

                throw new InstructionMapperException(
                    $"Unexpected instruction '{type}' mapper issue. {e.Message}.",
                    type);
            }
        }

        /// <inheritdoc />
        public IInstructionSection CreateInstructionSection(
            int id,
            string sectionName)
        {
            const string instructionSectionTypeKey = "InstructionSection";
            try
            {
                var factory = m_getInstructionSectionFactories.Invoke(instructionSectionTypeKey);
                // Only id and name are forwarded, so the section factory's condition and arguments
                // take their null defaults.
                return factory == null
                    ? throw new InstructionMapperException(
                        $"Could not create the instruction: the section factory was not found for section type '{instructionSectionTypeKey}'.",
                        instructionSectionTypeKey)
                    : factory.CreateInstructionSection(id, sectionName);
            }
            catch (InstructionException)
            {
                throw;
            }
            catch (Exception e)
            {
                if (e.InnerException is InstructionException instructionEx)
                {
                    throw instructionEx;
                }

                throw new InstructionMapperException(
                    $"Unexpected instruction '{instructionSectionTypeKey}' mapper issue. {e.Message}.",
                    instructionSectionTypeKey);
            }
        }
    }
}
