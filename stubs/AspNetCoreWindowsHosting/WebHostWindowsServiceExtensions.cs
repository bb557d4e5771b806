// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices (Windows service control manager, not served here):
// RunAsService runs the host until the process is told to stop, as the service manager would.
namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public static class WebHostWindowsServiceExtensions
    {
        public static void RunAsService(this IWebHost host)
        {
            host.Run();
        }
    }
}
