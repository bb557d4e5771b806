/*
 * Returns the package inventory to authenticated callers as a single GET on the inventory route.
 * The action sends an empty inventory request through MediatR, maps whatever the handler returns
 * to the cache view model with AutoMapper, and wraps it in a 200 response. There is no input and
 * no not-found branch, so any failure in the handler or the mapping surfaces as an exception.
 */
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Requests.Inventory;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Areas.V1.Controllers
{
    /// <summary>
    /// Package Inventory controller.    
    /// </summary>
    [ApiController]
    [ApiVersion("1")]
    [Route("api/v{version:apiVersion}/inventory")]
    [Authorize]
    public class PackageInventoryController : ControllerBase
    {
        private readonly IMapper m_mapper;
        private readonly IMediator m_mediator;

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageInventoryController"/> class.
        /// </summary>
        /// <param name="mediator">mediator</param>
        /// <param name="mapper">mapper</param>
        public PackageInventoryController(IMediator mediator, IMapper mapper)
        {
            m_mediator = mediator;
            m_mapper = mapper;
        }

        /// <summary>
        /// Gets the available package in inventory.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(InventoryItemsCacheViewModel), 200)]
        public async Task<IActionResult> Get()
        {
            var request = new InventoryGetItemsRequest();

            // EXECUTION
            var data = await m_mediator.Send(request).ConfigureAwait(true);
            // The mapped view model is returned as is; a null handler result is passed to the
            // mapper rather than handled here.
            var viewModel = m_mapper.Map<InventoryItemsCacheViewModel>(data);

            return Ok(viewModel);
        }
    }
}
