/*
 * Checks the request that starts a package push. PackageId must be a non-empty Guid string, and
 * SizeHigh and SizeLow must be present; NotNull checks presence only, so a size part of zero
 * passes.
 */
using System;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using FluentValidation;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Validators
{
    public class CreatePackagePushRequestViewModelValidator : AbstractValidator<CreatePackagePushRequestViewModel>
    {
        public CreatePackagePushRequestViewModelValidator()
        {
            RuleFor(c => c.PackageId).NotEmpty().Must(Helpers.BeAGuid).WithMessage("'{PropertyName}' must be a valid Guid.");
            RuleFor(c => c.SizeHigh).NotNull();
            RuleFor(c => c.SizeLow).NotNull();
        }
    }
}
