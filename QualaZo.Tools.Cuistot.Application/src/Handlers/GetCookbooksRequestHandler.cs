/*
 * Returns every cookbook held by the repository, wrapped in a single CookbooksModel.
 */
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
    public class GetCookbooksRequestHandler : IRequestHandler<GetCookbooksRequest, CookbooksModel>
    {
        private readonly ICookbookRepository m_cookbookRepository;

        public GetCookbooksRequestHandler(ICookbookRepository cookbookRepository)
        {
            m_cookbookRepository = cookbookRepository;
        }


        public async Task<CookbooksModel> Handle(GetCookbooksRequest request, CancellationToken cancellationToken)
        {
            var cookbookModel = await m_cookbookRepository.GetCookbooksAsync().ConfigureAwait(false);
            // The list is returned as the Cookbooks property of a container object rather than as
            // a bare collection.
            return new CookbooksModel
            {
                Cookbooks = cookbookModel
            };
        }
    }
}
