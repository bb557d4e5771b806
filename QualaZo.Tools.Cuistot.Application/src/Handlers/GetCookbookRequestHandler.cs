/*
 * Returns the cookbook with the requested ID straight from the repository. No existence check
 * happens here, so any not-found behaviour is the repository's.
 */
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
    public class GetCookbookRequestHandler : IRequestHandler<GetCookbookRequest, CookbookModel>
    {
        private readonly ICookbookRepository m_cookbookRepository;

        public GetCookbookRequestHandler(ICookbookRepository cookbookRepository)
        {
            m_cookbookRepository = cookbookRepository;
        }

        public async Task<CookbookModel> Handle(GetCookbookRequest request, CancellationToken cancellationToken)
        {
            return await m_cookbookRepository.GetCookbookAsync(request.CookbookId).ConfigureAwait(false);
        }
    }
}
