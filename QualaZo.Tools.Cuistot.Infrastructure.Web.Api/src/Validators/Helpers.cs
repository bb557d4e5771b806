/*
 * Guid check the validators share: null or malformed text yields false.
 */
using System;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Validators
{
    public static class Helpers
    {
        public static bool BeAGuid(string arg)
        {
            return Guid.TryParse(arg, out _);
        }
    }
}
