/*
 * Serves RetrievePackageRecipeRequest by delegating to the package service, which returns the
 * instruction section for the requested recipe type of the package.
 */
using System.Threading;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Requests.Package;

using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
  public class RetrievePackageRecipeRequestHandler : IRequestHandler<RetrievePackageRecipeRequest, IInstructionSection>
  {
    private readonly IPackageService m_packageArchiveService;

    public RetrievePackageRecipeRequestHandler(IPackageService packageArchiveService)
    {
      m_packageArchiveService = packageArchiveService;
    }

    public async Task<IInstructionSection> Handle(RetrievePackageRecipeRequest request, CancellationToken cancellationToken)
    {
      // Id, recipe type and cancellation token are passed through unchanged, and the service's
      // result or exception reaches the caller as is.
      return await m_packageArchiveService.RetrieveRecipe(request.PackageId, request.RecipeType, cancellationToken).ConfigureAwait(false);
    }
  }
}
