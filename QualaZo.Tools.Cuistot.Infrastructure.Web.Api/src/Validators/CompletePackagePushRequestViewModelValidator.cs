/*
 * Checks the request that completes a package push. PackageTransferId must be non-empty and parse
 * as a Guid, and the custom message replaces only the Guid check's failure.
 */
using System;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using FluentValidation;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Validators
{
    public class CompletePackagePushRequestViewModelValidator : AbstractValidator<CompletePackagePushRequestViewModel>
    {
        public CompletePackagePushRequestViewModelValidator()
        {
            RuleFor(c => c.PackageTransferId).NotEmpty().Must(Helpers.BeAGuid).WithMessage("'{PropertyName}' must be a valid Guid.");
        }
    }
}
