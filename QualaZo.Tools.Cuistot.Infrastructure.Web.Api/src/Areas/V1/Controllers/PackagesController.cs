namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Areas.V1.Controllers
{
    using System;
    using System.Threading.Tasks;
    using AutoMapper;
    using QualaZo.Tools.Cuistot.Application.Requests.Package;
    using QualaZo.Tools.Cuistot.Domain.Models;
    using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Constants;
    using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
    using MediatR;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;

    /// <summary>
    ///   Represents the controller which contains routes to handle package transfers.
    /// </summary>
    [ApiController]
    [ApiVersion("1")]
    [Authorize]
    [Route(RouteConstants.PackageRoutePrefix)]
    public class PackagesController : ControllerBase
    {
        #region Properties

        private readonly IMapper m_mapper;
        private readonly IMediator m_mediator;

        #endregion

        #region Constructors

        /// <summary>
        ///   Initializes an instance of the <see cref="PackagesController" /> controller.
        /// </summary>
        /// <param name="mediator">
        ///   Object to send out requests.
        /// </param>
        /// <param name="mapper">
        ///   Object to map domain models and view models.
        /// </param>
        public PackagesController(IMediator mediator, IMapper mapper)
        {
            m_mediator = mediator;
            m_mapper = mapper;
        }

        #endregion

        #region Routes

        /// <summary>
        ///   Requests for cancelling a package transfer.
        /// </summary>
        /// <param name="packageTransferId">
        ///   The ID of the package transfer to cancel.
        /// </param>
        /// <returns>
        ///   Returns <see cref="Task{ActionResult}" />.
        /// </returns>
        [HttpDelete(RouteConstants.Constraints.PackageId, Name = "DeletePackage")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> DeletePackage([FromRoute(Name = RouteConstants.Parameters.PackageId)] string packageTransferId)
        {
            if (!Guid.TryParse(packageTransferId, out var parsedPackageTransferId))
            {
                return NotFound();
            }

            var request = new CancelPackagePushRequest
            {
                PackageTransferId = parsedPackageTransferId,
            };
            await m_mediator.Send(request).ConfigureAwait(true);
            return NoContent();
        }

        /// <summary>
        ///   Gets a specific package by its ID.
        /// </summary>
        /// <param name="packageId">
        ///   The ID of the package to get.
        /// </param>
        /// <returns>
        ///   Returns <see cref="Task{ActionResult}" />.
        /// </returns>
        [HttpGet(RouteConstants.Constraints.PackageId, Name = "GetPackageById")]
        [ProducesResponseType(typeof(PackageViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetPackageById(string packageId)
        {
            if (!Guid.TryParse(packageId, out var parsedPackageId))
            {
                return NotFound();
            }

            var request = new GetPackageRequest
            {
                PackageId = parsedPackageId,
            };

            var package = await m_mediator.Send(request).ConfigureAwait(true);
            if (package == null)
            {
                return NotFound();
            }

            var response = m_mapper.Map<PackageViewModel>(package);
            return Ok(response);
        }

        /// <summary>
        ///   Requests for pushing a package chunk.
        /// </summary>
        /// <param name="chunk">
        ///   The chunk of the package to push.
        /// </param>
        /// <returns>
        ///   Returns <see cref="Task{ActionResult}" />
        /// </returns>
        [HttpPost(RouteConstants.Parameters.Chunk, Name = "PostChunk")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [RequestSizeLimit(250 * 1024 * 1024 * 2)]
        public async Task<IActionResult> PostChunk(PackageChunkRequestViewModel chunk)
        {
            var request = m_mapper.Map<ApplyChunkPackagePushRequest>(chunk);
            await m_mediator.Send(request).ConfigureAwait(true);
            return NoContent();
        }

        /// <summary>
        ///   Requests for pushing a package.
        /// </summary>
        /// <param name="request">
        ///   The information about the package to push.
        /// </param>
        /// <returns>
        ///   Returns <see cref="Task{ActionResult}" />
        /// </returns>
        [HttpPost(RouteConstants.Parameters.Empty, Name = "PostPackage")]
        [ProducesResponseType(typeof(PackageTransferViewModel), StatusCodes.Status201Created)]
        public async Task<IActionResult> PostPackage(CreatePackagePushRequestViewModel request)
        {
            var command = m_mapper.Map<InitiatePackagePushRequest>(request);
            var response = await m_mediator.Send(command).ConfigureAwait(true);

            var viewModel = m_mapper.Map<PackageTransferViewModel>(response);
            return CreatedAtAction(nameof(PostPackage), new {viewModel.PackageTransferId}, viewModel);
        }

        /// <summary>
        ///   Requests for completing the package transfer.
        /// </summary>
        /// <param name="request">
        ///   The command containing the checksum of the package to complete transfer.
        /// </param>
        /// <returns>
        ///   Returns <see cref="Task{ActionResult}" />.
        /// </returns>
        [HttpPut(RouteConstants.Parameters.Complete, Name = "PutPackage")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> PutPackage(CompletePackagePushRequestViewModel request)
        {
            var command = m_mapper.Map<CompletePackagePushRequest>(request);
            await m_mediator.Send(command).ConfigureAwait(true);
            return NoContent();
        }

        #endregion
    }
}
