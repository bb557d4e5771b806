/*
 * Classifies the tokens of recipe script text, such as keywords, sections, variables, strings,
 * numbers, comments and function calls, including strings left unclosed.
 */
namespace QualaZo.Tools.Cuistot.Domain.Enumerations
{
    public enum RecipeClassification
    {
        ArgumentName,
        ArgumentSeparator,
        Assignation,
        Comment,
        Function,
        IncompleteString,
        Number,
        SectionClose,
        SectionCondition,
        SectionKeyword,
        SectionOpen,
        String,
        Variable,
        VarKeyword
    }
}
