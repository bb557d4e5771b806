using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Inventory
{
    /// <summary>
    /// Request to get the items and, if any commands failed, provide any errors associated.
    /// </summary>
    public class InventoryGetItemsRequest : IRequest<PackageInventoryCacheModel>
    {
    }
}
