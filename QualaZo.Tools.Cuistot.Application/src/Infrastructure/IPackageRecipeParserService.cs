/*
 * Turns recipe text into an instruction tree rooted at one instruction section.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;

namespace QualaZo.Tools.Cuistot.Application.Infrastructure
{
    public interface IPackageRecipeParserService
    {
        IInstructionSection ParseFromText(string text);
    }
}
