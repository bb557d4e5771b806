/*
 * Exposes cookbook create, read, list, patch and cancel operations over HTTP for authenticated
 * callers. Each action turns route and body data into an application request, sends it through
 * MediatR, and uses AutoMapper to convert between view models and application types. Route ids
 * arrive as strings and are parsed to GUIDs before any request is built, so a malformed id ends
 * the call early. The create action points clients back to the single-cookbook read action through
 * its Location header.
 */
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Constants;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Areas.V1.Controllers
{
    /// <summary>
    /// Cookbooks Controller.    
    /// </summary>
    [ApiController]
    [ApiVersion("1")]
    [Route("api/v{version:apiVersion}/cookbooks")]
    [Authorize]
    public class CookBooksController : ControllerBase
    {
        /// <summary>
        /// Both dependencies are injected once per controller instance and only read afterwards.
        /// </summary>
        private readonly IMapper m_mapper;
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mediator">mediator</param>
        /// <param name="mapper">mapper</param>
        public CookBooksController(IMediator mediator, IMapper mapper)
        {
            m_mediator = mediator;
            m_mapper = mapper;
        }

        /// <summary>
        /// Deletes the cookbook with the specified id.
        /// </summary>
        /// <param name="cookbookId">The cookbook id.</param>
        [HttpDelete]
        [Route("{cookbookId}", Name = "DeleteCookbook")]
        [ProducesResponseType(204)]
        public async Task<IActionResult> DeleteCookbook(string cookbookId)
        {
            // A string that is not a GUID returns 404 rather than 400, so a client sees the same
            // answer for a malformed id and an unknown one.
            if (!Guid.TryParse(cookbookId, out var parsedCookbookId))
            {
                return NotFound();
            }

            var request = new CancelCookbookRequest
            {
                CookbookId = parsedCookbookId,
            };

            // The handler's result is ignored, so the response is always 204 once the id parses;
            // an exception thrown by the handler propagates instead of producing 204.
            await m_mediator.Send(request).ConfigureAwait(true);

            return NoContent();
        }

        /// <summary>
        /// Gets all the cookbook children that are not currently downloaded nor processed.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(CookbooksViewModel), 200)]
        public async Task<IActionResult> Get()
        {
            var request = new GetCookbooksRequest();

            // The whole handler result is mapped in one call, so the shape of the list response
            // depends entirely on the configured CookbooksViewModel mapping.
            var data = await m_mediator.Send(request).ConfigureAwait(true);
            var viewModel = m_mapper.Map<CookbooksViewModel>(data);

            return Ok(viewModel);
        }

        /// <summary>
        /// Gets the cookbook with the specified id.
        /// </summary>
        /// <param name="cookbookId">The cookbook id.</param>
        [HttpGet]
        [Route("{cookbookId}", Name = "GetById")]
        [ProducesResponseType(typeof(CookbookViewModel), 200)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> GetById(string cookbookId)
        {
            if (!Guid.TryParse(cookbookId, out var parsedCookbookId))
            {
                return NotFound();
            }

            var request = new GetCookbookRequest
            {
                CookbookId = parsedCookbookId,
            };

            var data = await m_mediator.Send(request).ConfigureAwait(true);
            // A null result from the handler is the signal that no cookbook has this id, and it
            // becomes a 404.
            if (data == null)
            {
                return NotFound();
            }

            var viewModel = m_mapper.Map<CookbookViewModel>(data);
            return Ok(viewModel);
        }

        /// <summary>
        /// Posts the cookbook.
        /// </summary>
        /// <param name="request">The request.</param>
        [HttpPost]
        [Route("", Name = "PostCookbook")]
        [ProducesResponseType(typeof(CookbookViewModel), 201)]
        public async Task<IActionResult> PostCookbook(CreateCookbookRequestViewModel request)
        {
            // The incoming view model is mapped to the application request, and the created result
            // is mapped back to the view model that is returned.
            var createCookbookRequest = m_mapper.Map<CreateCookbookRequest>(request);
            var data = await m_mediator.Send(createCookbookRequest).ConfigureAwait(true);
            var viewModel = m_mapper.Map<CookbookViewModel>(data);
            // CreatedAtAction builds the Location header from the GetById route, for example a new
            // id X gives api/v1/cookbooks/X, so the mapping must fill CookbookId or the link will
            // be wrong.
            return CreatedAtAction(nameof(GetById), new { cookbookId = viewModel.CookbookId }, viewModel);
        }

        /// <summary>
        /// Updates the cookbook with the specified id.
        /// </summary>
        /// <param name="cookbookId">The cookbook id.</param>
        /// <param name="cookbookPatches">The cookbook patches.</param>
        [HttpPatch]
        [Route("{cookbookId}", Name = "UpdateCookbook")]
        [ProducesResponseType(204)]
        public async Task<IActionResult> UpdateCookbook(string cookbookId, JsonPatchDocument<CookbookViewModel> cookbookPatches)
        {
            // Same parse rule as the other id routes: an unparsable id returns 404 before the
            // patch document is touched.
            if (!Guid.TryParse(cookbookId, out var parsedCookbookId))
            {
                return NotFound();
            }

            // Clients write patch paths against the view model, and the mapper turns them into a
            // patch on the domain model, so this relies on a mapping between the two patch
            // document types.
            var updateCuistotCookbookRequest = new PatchCookbookRequest
            {
                CookbookId = parsedCookbookId,
                Patches =   m_mapper.Map<JsonPatchDocument<CookbookModel>>(cookbookPatches),
            };

            await m_mediator.Send(updateCuistotCookbookRequest).ConfigureAwait(true);

            return NoContent();
        }
    }
}
