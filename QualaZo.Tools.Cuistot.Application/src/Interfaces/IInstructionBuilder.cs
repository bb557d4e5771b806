/*
 * Builds the three kinds of nodes in an instruction tree.
 */
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    public interface IInstructionBuilder
    {
        /// <summary>
        /// A conditional section takes a condition string plus positional arguments.
        /// </summary>
        IInstructionSection CreateConditionalInstructionSection (int id,string displayName, string condition,List<string> arguments);
        /// <summary>
        /// A plain instruction takes a type, a display name and named arguments.
        /// </summary>
        IInstruction CreateInstruction(int id,string type,string displayName,IDictionary<string,string> arguments);
        /// <summary>
        /// A plain section takes only an id and a section name.
        /// </summary>
        IInstructionSection CreateInstructionSection(int id,string sectionName);
    }
}
