/*
 * Attaches and detaches logger collections; each add pairs with a remove.
 */
namespace Lantedor.Diagnostics.DeadCodeDebug
{
    public interface IDebugger
    {
        void AddLoggerCollection(ILoggerCollection loggerCollection);

        void RemoveLoggerCollection(ILoggerCollection loggerCollection);
    }
}
