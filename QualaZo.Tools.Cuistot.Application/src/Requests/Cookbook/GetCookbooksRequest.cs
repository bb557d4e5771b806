using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Cookbook
{
    /// <summary>
    /// Represents a request to get all cookbooks.
    /// </summary>
    public class GetCookbooksRequest : IRequest<CookbooksModel>
    {
    }
}
