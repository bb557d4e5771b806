/*
 * Answers an inventory query by returning whatever the inventory service reports as the package
 * inventory; no field of the request is read.
 */
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Requests.Inventory;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Handlers.Inventory
{
    public class InventoryGetItemsRequestHandler : IRequestHandler<InventoryGetItemsRequest, PackageInventoryCacheModel>
    {
        private readonly IPackageInventoryService m_inventoryService;

        public InventoryGetItemsRequestHandler(IPackageInventoryService inventoryManager)
        {
            m_inventoryService = inventoryManager;
        }

        public async Task<PackageInventoryCacheModel> Handle(InventoryGetItemsRequest request, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) lets the continuation run without the caller's synchronization
            // context.
            return await m_inventoryService.GetPackageInventoryAsync().ConfigureAwait(false);
        }
    }
}
