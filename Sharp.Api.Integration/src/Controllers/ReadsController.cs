/*
 * REST endpoints over stored plate reads: OData-queryable listing, lookups by id or plate text, a
 * total count, deletions and storage on/off. Reads and single deletions work on PlatesContext
 * directly, whereas deleting all reads and toggling storage go through IStorageManager.
 */
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using Microsoft.AspNet.OData;
using System.Web.Http;
using Microsoft.EntityFrameworkCore;
using Sharp.Infrastructure.Persistence;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.Integration
{
    [Authorize]
    [RoutePrefix("reads")]
    public class ReadsController : ApiController
    {
        private readonly IStorageManager m_storageManager;
        private readonly PlatesContext m_platesContext;

        public ReadsController(PlatesContext platesContext, IStorageManager storageManager)
        {
            m_platesContext = platesContext;
            m_storageManager = storageManager;
        }

        /// <summary>
        /// Delete ALL plate.
        /// </summary>
        [HttpDelete, Route("")]
        public IHttpActionResult Delete()
        {
            Request.TraceRequest();

            // The storage manager's Delete result is returned as the response body.
            return Ok(m_storageManager.Delete());
        }

        /// <summary>
        /// Delete one plate.
        /// </summary>
        [HttpDelete, Route("id/{id}")]
        public async Task<IHttpActionResult> Delete(Guid id)
        {
            Request.TraceRequest();

            // FindAsync looks up by primary key and yields null when no read has that id, which
            // leads to 404.
            var plate = await m_platesContext.Plates.FindAsync(id);
            if (plate == null)
            {
                return NotFound();
            }

            m_platesContext.Plates.Remove(plate);
            // Remove only marks the entity; nothing is deleted from the store until
            // SaveChangesAsync runs.
            await m_platesContext.SaveChangesAsync();

            return StatusCode(System.Net.HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Delete the first plate read matching that plate.
        /// </summary>
        [HttpDelete, Route("plate/{plate}")]
        public async Task<IHttpActionResult> Delete(string plate)
        {
            Request.TraceRequest();

            // When several reads share the same plate text, one call removes only one of them, and
            // no ordering is applied to pick it.
            var plateRes = m_platesContext.Plates.FirstOrDefault(t => t.PlateRead.Equals(plate));
            if (plateRes == null)
            {
                return NotFound();
            }

            m_platesContext.Plates.Remove(plateRes);
            await m_platesContext.SaveChangesAsync();

            return StatusCode(System.Net.HttpStatusCode.NoContent);
        }

        [EnableQuery, Route("")]
        public IHttpActionResult Get()
        {
            Request.TraceRequest();

            // The DbSet is returned as an unexecuted query so EnableQuery can apply OData options
            // such as $filter or $top before it runs.
            return Ok(m_platesContext.Plates);
        }

        [HttpGet, Route("id/{id}")]
        public IHttpActionResult GetById(Guid id)
        {
            Request.TraceRequest();

            // With no match this returns 200 with a null body, not the 404 that Delete by id
            // gives.
            return Ok(m_platesContext.Plates.FirstOrDefault(t => Equals(t.Id, id)));
        }

        [HttpGet, Route("plate/{plate}")]
        [EnableQuery]
        public IHttpActionResult GetByPlate(string plate)
        {
            Request.TraceRequest();

            return Ok(m_platesContext.Plates.FirstOrDefault(t => t.PlateRead.Equals(plate)));
        }

        [HttpGet, Route("store")]
        public IHttpActionResult GetStore()
        {
            Request.TraceRequest();

            return Ok(m_storageManager.StorageActivated);
        }

        [HttpGet, Route("totalcount")]
        public IHttpActionResult GetTotalCount()
        {
            Request.TraceRequest();

            // AsNoTracking skips change tracking, since only the count is needed.
            return Ok(m_platesContext.Plates.AsNoTracking().Count());
        }

        [HttpPut, Route("store")]
        public IHttpActionResult PutStores(bool enable)
        {
            Request.TraceRequest();

            if (enable)
            {
                // ActivateStorage returning false yields 400 with the message about the extension
                // setting.
                if (!m_storageManager.ActivateStorage())
                {
                    return BadRequest("Unable to activate storage, you must set extension to 'none'");
                }
            }
            else
            {
                // Turning storage off is not checked for success and always answers 200.
                m_storageManager.StopStorage();
            }
            return Ok();
        }
    }
}
