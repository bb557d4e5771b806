/*
 * Abstract Web API controller base that keeps the plate reader manager passed to its constructor
 * in a read-only field for derived controllers to use.
 */
using System.Web.Http;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.DaldeNia.Controllers
{
    public abstract class BaseController : System.Web.Http.ApiController
    {
        #region Private members

        protected readonly IPlateReaderManager m_plateReaderManager;

        #endregion

        #region Constructors
        /// <summary>
        /// Derived controllers must supply the manager through this constructor; it is stored
        /// unchanged and cannot be reassigned later.
        /// </summary>
        protected BaseController(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
        }

        #endregion
    }
}
