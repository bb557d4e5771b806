/*
 * Checks one uploaded package chunk. Data must be non-empty, while OffsetHigh and OffsetLow are
 * only checked as non-null, so offsets of zero pass.
 */
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using FluentValidation;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Validators
{
    public class PackageChunkRequestViewModelValidator : AbstractValidator<PackageChunkRequestViewModel>
    {
        public PackageChunkRequestViewModelValidator()
        {
            RuleFor(c => c.Data).NotEmpty();
            RuleFor(c => c.OffsetHigh).NotNull();
            RuleFor(c => c.OffsetLow).NotNull();
        }
    }
}
