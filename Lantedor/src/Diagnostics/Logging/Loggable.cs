/*
 * Base class of objects that have an instance logger of their own, so that their [DebugMethod]
 * methods can be listed and invoked through the logger tree.
 */
namespace Lantedor.Diagnostics.Logging
{
    public abstract class Loggable
    {
        protected Loggable()
        {
            InstanceLogger = GlobalLogManager.CreateInstanceLogger(this);
        }

        protected ILogger InstanceLogger { get; private set; }
    }
}
