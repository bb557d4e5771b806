/*
 * Handles an add-to-inventory request by turning the request's manifest into an inventory entry
 * and storing it through the inventory service.
 */
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Requests.Inventory;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Handlers.Inventory
{
    internal class InventoryAddPackageRequestHandler : AsyncRequestHandler<InventoryAddPackageRequest>
    {
        private readonly IPackageInventoryService m_inventoryService;
        private readonly IMapper m_mapper;

        public InventoryAddPackageRequestHandler(IPackageInventoryService inventoryManager, IMapper mapper)
        {
            m_inventoryService = inventoryManager;
            m_mapper = mapper;
        }

        protected override async Task Handle(InventoryAddPackageRequest request, CancellationToken cancellationToken)
        {
            // The mapping profile leaves LastUpdate and PackageReferenceId unmapped, so both come
            // from the request here and must be set before the entry is stored.
            var inventoryMetaData = m_mapper.Map<PackageInventoryModel>(request.Manifest);
            inventoryMetaData.LastUpdate = request.LastUpdate;
            inventoryMetaData.PackageReferenceId = request.PackageReferenceId;

            await m_inventoryService.AddItemAsync(inventoryMetaData).ConfigureAwait(false);
        }
    }
}
