/*
 * Delegates of the threading helpers: an action with no result and zero to two arguments.
 */
namespace Lantedor
{
    public delegate void VoidDelegate();

    public delegate void VoidDelegate<in T>(T arg);

    public delegate void VoidDelegate<in T1, in T2>(T1 arg1, T2 arg2);
}
