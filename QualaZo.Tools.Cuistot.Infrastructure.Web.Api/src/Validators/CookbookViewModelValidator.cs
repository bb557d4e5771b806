/*
 * Checks a cookbook submission. It needs a description, at least one package and both scheduled
 * UTC times; for a value type, NotEmpty also rejects its default value.
 */
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using FluentValidation;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Validators
{
    public class CookbookViewModelValidator : AbstractValidator<CookbookViewModel>
    {
        public CookbookViewModelValidator()
        {
            RuleFor(c => c.Description).NotEmpty();
            RuleFor(c => c.Packages).NotEmpty();
            RuleFor(c => c.ScheduledDownloadTimeUtc).NotEmpty();
            RuleFor(c => c.ScheduledExecutionTimeUtc).NotEmpty();
        }
    }
}
