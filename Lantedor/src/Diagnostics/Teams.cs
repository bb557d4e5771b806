/*
 * Two team tags; Backend is 0, the default.
 */
namespace Lantedor.Diagnostics
{
    public enum Teams
    {
        Backend,
        Frontend
    }
}
