/*
 * Sub-team tags with implicit values; Geckos is 0, the default.
 */
namespace Lantedor.Diagnostics
{
    public enum SubTeams
    {
        Geckos,
        Bobcats,
        Panthers,
        Sharks,
        Narwhals,
        Thundercats,
        Robocats,
        Jaguars,
        Grumpycats,
        Werecats
    }
}
