/*
 * Serves GET portal/performance to authorized callers by returning the SystemPerformance snapshot
 * that the injected IPerformanceWatcher produces.
 */
using System.Web.Http;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers
{
    [Authorize]
    [Route("portal/performance")]
    public class PerformanceController : ApiController
    {
        private readonly IPerformanceWatcher m_watcher;

        public PerformanceController(IPerformanceWatcher watcher)
        {
            m_watcher = watcher;
        }

        public SystemPerformance Get()
        {
            return m_watcher.GetSystemPerformance();
        }
    }
}
