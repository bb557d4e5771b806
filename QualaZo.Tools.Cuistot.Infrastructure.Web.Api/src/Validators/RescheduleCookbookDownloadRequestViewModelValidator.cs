/*
 * Checks a request that moves a cookbook's download time. With FluentValidation's default cascade,
 * an empty CookbookId fails both NotEmpty and the Guid check, so two messages come back.
 */
using System;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using FluentValidation;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Validators
{
    public class RescheduleCookbookDownloadRequestViewModelValidator : AbstractValidator<RescheduleCookbookDownloadRequestViewModel>
    {
        public RescheduleCookbookDownloadRequestViewModelValidator()
        {
            RuleFor(a => a.CookbookId).NotEmpty().Must(Helpers.BeAGuid).WithMessage("'{PropertyName}' must be a valid Guid.");
            RuleFor(a => a.NewDownloadTime).NotEmpty();
        }
    }
}
