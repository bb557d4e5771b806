using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using Microsoft.AspNet.OData;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sharp.Infrastructure.Persistence;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.Integration
{
    [ApiController]
    [ApiVersion(Constants.ApiConstants.Versions.V1)]
    [Authorize]
    [Route("[controller]")]
    public class ReadsController : ODataController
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
        [HttpDelete]
        public IActionResult Delete()
        {
            Request.TraceRequest();

            return Ok(m_storageManager.Delete());
        }

        /// <summary>
        /// Delete one plate.
        /// </summary>
        [HttpDelete("id/{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            Request.TraceRequest();

            var plate = await m_platesContext.Plates.FindAsync(id);
            if (plate == null)
            {
                return NotFound();
            }

            m_platesContext.Plates.Remove(plate);
            await m_platesContext.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Delete the first plate read matching that plate.
        /// </summary>
        [HttpDelete("plate/{plate}")]
        public async Task<ActionResult> Delete(string plate)
        {
            Request.TraceRequest();

            var plateRes = m_platesContext.Plates.FirstOrDefault(t => t.PlateRead.Equals(plate));
            if (plateRes == null)
            {
                return NotFound();
            }

            m_platesContext.Plates.Remove(plateRes);
            await m_platesContext.SaveChangesAsync();

            return NoContent();
        }

        [EnableQuery]
        public IActionResult Get()
        {
            Request.TraceRequest();

            return Ok(m_platesContext.Plates);
        }

        [HttpGet("id/{id}")]
        public IActionResult GetById(Guid id)
        {
            Request.TraceRequest();

            return Ok(m_platesContext.Plates.FirstOrDefault(t => Equals(t.Id, id)));
        }

        [HttpGet("plate/{plate}")]
        [EnableQuery]
        public IActionResult GetByPlate(string plate)
        {
            Request.TraceRequest();

            return Ok(m_platesContext.Plates.FirstOrDefault(t => t.PlateRead.Equals(plate)));
        }

        [HttpGet("store")]
        public IActionResult GetStore()
        {
            Request.TraceRequest();

            return Ok(m_storageManager.StorageActivated);
        }

        [HttpGet("totalcount")]
        public IActionResult GetTotalCount()
        {
            Request.TraceRequest();

            return Ok(m_platesContext.Plates.AsNoTracking().Count());
        }

        [HttpPut("store")]
        public IActionResult PutStores(bool enable)
        {
            Request.TraceRequest();

            if (enable)
            {
                if (!m_storageManager.ActivateStorage())
                {
                    return BadRequest("Unable to activate storage, you must set extension to 'none'");
                }
            }
            else
            {
                m_storageManager.StopStorage();
            }
            return Ok();
        }
    }
}
