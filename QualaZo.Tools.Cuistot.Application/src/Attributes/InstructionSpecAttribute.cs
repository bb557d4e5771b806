using System;

namespace QualaZo.Tools.Cuistot.Application.Attributes
{
    /// <summary>
    /// Constraint's the class to be an instruction with an attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class InstructionSpecAttribute : Attribute
    {
        /// <summary>
        /// Get the description of the instruction.
        /// </summary>
        public string Description { get; }
        /// <summary>
        /// Get the name of the instruction to be parsed.
        /// </summary>
        public string ParsingName { get; }

        /// <summary>
        /// Initializes new instance of the InstructionSpecAttribute.
        /// </summary>
        /// <param name="parsingName">The name of the instruction to be parsed.</param>
        /// <param name="description">The description of the instruction.</param>
        public InstructionSpecAttribute(string parsingName,string description)
        {
            ParsingName = parsingName;
            Description = description;
        }
    }
}
