/*
 * Lists the operations a recipe run can perform on a package.
 */
namespace QualaZo.Tools.Cuistot.Domain.Enumerations
{
    public enum RecipeType
    {
        Install,
        Uninstall,
        Update,
        Backup,
        Restore
    }
}
