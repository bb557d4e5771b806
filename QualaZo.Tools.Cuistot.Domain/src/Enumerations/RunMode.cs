/*
 * Chooses between a dry run and a real execution of a recipe.
 */
namespace QualaZo.Tools.Cuistot.Domain.Enumerations
{
    public enum RunMode
    {
        DryRun,
        Execution
    }
}
