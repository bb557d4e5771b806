/*
 * Polls a cookbook repository until a cookbook's packages meet a condition, then returns the last
 * cookbook it fetched. If the seconds budget runs out first, it throws TimeoutException. All three
 * helpers share the same loop: fetch the cookbook, test the predicates, delay, then reduce the
 * budget.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Domain.Models;

namespace QualaZo.Tools.Cuistot.Application.Extensions
{
  public static class CookbookRepositoryExtensions
  {
    /// <summary>
    /// Returns as soon as every package matches, so an empty package list matches on the first
    /// fetch. The budget counts only delay seconds, not fetch time. It drops by at least one on
    /// each pass, so a zero polling span still ends. Example: timeout 10 and span 3 give fetches at
    /// remaining 10, 7, 4 and 1, then the exception. A timeout of zero or less throws without
    /// fetching.
    /// </summary>
    public static async Task<CookbookModel> WaitUntilAllPackagesAsync(this ICookbookRepository cookbookRepository, Guid cookbookId, Func<PackageModel, bool> predicate, CancellationToken cancellationToken, int timeoutSeconds = 86400, int pollingSpanSeconds = 1)
    {
      var remaining = timeoutSeconds;
      while (remaining > 0)
      {
        var cookbookModel = await cookbookRepository.GetCookbookAsync(cookbookId).ConfigureAwait(false);

        if (cookbookModel.Packages.All(predicate))
        {
          return cookbookModel;
        }

        // Only the delay watches the token, so a cancellation shows up here as a
        // TaskCanceledException.
        await Task.Delay(pollingSpanSeconds * 1000, cancellationToken).ConfigureAwait(false);
        remaining -= Math.Max(pollingSpanSeconds, 1);
      }

      throw new TimeoutException($"The condition for packages was not met within specified timeout of '{timeoutSeconds}' seconds.");
    }

    /// <summary>
    /// The all-match test runs first. A cookbook is returned when every package passes predicateAll
    /// or when at least one passes predicateAny. An empty list returns on the first test.
    /// </summary>
    public static async Task<CookbookModel> WaitUntilAllPackagesOrAnyAsync(this ICookbookRepository cookbookRepository, Guid cookbookId, Func<PackageModel, bool> predicateAll, Func<PackageModel, bool> predicateAny, CancellationToken cancellationToken, int timeoutSeconds = 86400, int pollingSpanSeconds = 1)
    {
      var remaining = timeoutSeconds;
      while (remaining > 0)
      {
        var cookbookModel = await cookbookRepository.GetCookbookAsync(cookbookId).ConfigureAwait(false);

        if (cookbookModel.Packages.All(predicateAll))
        {
          return cookbookModel;
        }

        if (cookbookModel.Packages.Any(predicateAny))
        {
          return cookbookModel;
        }

        await Task.Delay(pollingSpanSeconds * 1000, cancellationToken).ConfigureAwait(false);
        remaining -= Math.Max(pollingSpanSeconds, 1);
      }

      throw new TimeoutException($"The condition for packages was not met within specified timeout of '{timeoutSeconds}' seconds.");
    }

    /// <summary>
    /// Unlike the all-match helper, an empty package list never matches here, so the call waits out
    /// the whole timeout.
    /// </summary>
    public static async Task<CookbookModel> WaitUntilAnyPackagesAsync(this ICookbookRepository cookbookRepository, Guid cookbookId, Func<PackageModel, bool> predicate, CancellationToken cancellationToken, int timeoutSeconds = 86400, int pollingSpanSeconds = 1)
    {
      var remaining = timeoutSeconds;
      while (remaining > 0)
      {
        var cookbookModel = await cookbookRepository.GetCookbookAsync(cookbookId).ConfigureAwait(false);

        if (cookbookModel.Packages.Any(predicate))
        {
          return cookbookModel;
        }

        await Task.Delay(pollingSpanSeconds * 1000, cancellationToken).ConfigureAwait(false);
        remaining -= Math.Max(pollingSpanSeconds, 1);
      }

      throw new TimeoutException($"The condition for packages was not met within specified timeout of '{timeoutSeconds}' seconds.");
    }
  }
}
