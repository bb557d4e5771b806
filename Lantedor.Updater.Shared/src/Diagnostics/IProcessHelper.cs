namespace Lantedor.Updater.Shared.Diagnostics
{
    /// <summary>
    /// Implements operation that can be useful when empowering the ProcessManager class.
    /// </summary>
    public interface IProcessHelper
    {
        /// <summary>
        /// Retrieves the PID of we provide a service name
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        uint FindServiceProcessId(string serviceName);
    }
}
