using System;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Request to get a package's recipe.
    /// </summary>
    public class RetrievePackageRecipeRequest : IRequest<IInstructionSection>
    {
        /// <summary>
        /// Identifier of the package.
        /// </summary>
        public Guid PackageId { get; set; }

        /// <summary>
        /// Type of recipe to retrieve.
        /// </summary>
        public RecipeType RecipeType { get; set; }
    }
}
