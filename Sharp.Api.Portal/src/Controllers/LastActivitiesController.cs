/*
 * Serves GET portal/lastactivities to authorized callers by returning whatever the injected
 * ILastActivitiesWatcher reports, and holds no state besides that watcher.
 */
using System.Web.Http;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers
{
    [Authorize]
    [Route("portal/lastactivities")]
    public class LastActivitiesController : ApiController
    {
        private readonly ILastActivitiesWatcher m_watcher;

        public LastActivitiesController(ILastActivitiesWatcher watcher)
        {
            m_watcher = watcher;
        }

        public LastActivities Get()
        {
            return m_watcher.GetLastActivities();
        }
    }
}
