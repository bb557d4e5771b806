/*
 * Decides whether a cookbook is over: either its completion time has been set to something other
 * than MinValue, or it was canceled.
 */
using System;

using QualaZo.Tools.Cuistot.Domain.Models;

namespace QualaZo.Tools.Cuistot.Domain.Extensions
{
    public static class CookbookModelExtensions
    {
        #region Methods

        public static bool IsTerminated(this CookbookModel cookbook)
        {
            return cookbook.CompletionTimeUtc != DateTimeOffset.MinValue || cookbook.Canceled;
        }
        #endregion Methods
    }
}
