/*
 * Answers cookbook lookups and the rule checks for cancelling, rescheduling and adding or removing
 * packages, using Entity Framework Core. Every method opens its own short-lived context from the
 * injected provider and disposes it before returning, so no context is shared between calls. The
 * check methods go through GetCookbookEntityAsync, which loads a cookbook with its packages, their
 * transfers and their executions. The cancel and reschedule checks then map that entity to a
 * CookbookModel with AutoMapper to compare package statuses and schedule times. The status checks
 * rely on the numeric order of the PackageStatus values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using AutoMapper;

using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;

using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Implementations {

  public class CookbookRepository : ICookbookRepository {

    private readonly IDatabaseContextProvider m_databaseContextProvider;
    /// <summary>
    /// The two reschedule checks take the current time from this provider rather than reading a
    /// clock directly.
    /// </summary>
    private readonly IDateTimeProvider m_dateTimeProvider;
    private readonly IMapper m_mapper;

    public CookbookRepository(IDatabaseContextProvider databaseContextProvider, IMapper mapper, IDateTimeProvider dateTimeProvider) {

      m_databaseContextProvider = databaseContextProvider;
      m_mapper = mapper;
      m_dateTimeProvider = dateTimeProvider;
    }

    /// <summary>
    ///   <see cref="ICookbookRepository.CanCookbookBeCanceledAsync(Guid)"/>
    /// </summary>
    public async Task<bool> CanCookbookBeCanceledAsync(Guid cookbookId) {

      // A missing cookbook is reported as not cancellable rather than as an error.
      var cookbook = await GetCookbookEntityAsync(cookbookId);
      if (cookbook == null) {

        return false;
      }

      var mappedCookbook = m_mapper.Map<CookbookModel>(cookbook);
      // Cancelling is refused once any package has moved past Download_Completed in the
      // PackageStatus order; a cookbook with no packages can be cancelled.
      if (mappedCookbook.Packages.Any(p => p.Status > PackageStatus.Download_Completed)) {

        return false;
      }

      return true;
    }

    /// <summary>
    ///   <see cref="ICookbookRepository.CanCookbookDownloadRescheduledAsync(Guid, DateTimeOffset)"/>
    /// </summary>
    public async Task<bool> CanCookbookDownloadRescheduledAsync(Guid cookbookId, DateTimeOffset newSchedule) {

      // The new time must be strictly in the future; a time equal to UtcNow is rejected.
      if (m_dateTimeProvider.UtcNow >= newSchedule) {

        return false;
      }

      var cookbook = await GetCookbookEntityAsync(cookbookId);
      if (cookbook == null) {

        return false;
      }

      var mappedCookbook = m_mapper.Map<CookbookModel>(cookbook);
      // The download may only be moved while every package is at or before Execution_Scheduled.
      if (mappedCookbook.Packages.Any(p => p.Status > PackageStatus.Execution_Scheduled)) {

        return false;
      }

      // The download may not be moved after the scheduled execution, though an equal time passes.
      // Example: with execution at 10:00, a new download at 10:30 returns false, while 09:30
      // passes this check.
      if (newSchedule > mappedCookbook.ScheduledExecutionTimeUtc) {

        return false;
      }

      return true;
    }

    /// <summary>
    ///   <see cref="ICookbookRepository.CanCookbookExecutionRescheduledAsync(Guid, DateTimeOffset)"/>
    /// </summary>
    public async Task<bool> CanCookbookExecutionRescheduledAsync(Guid cookbookId, DateTimeOffset newSchedule) {

      if (m_dateTimeProvider.UtcNow >= newSchedule) {

        return false;
      }

      var cookbook = await GetCookbookEntityAsync(cookbookId);
      if (cookbook == null) {

        return false;
      }
      
      var mappedCookbook = m_mapper.Map<CookbookModel>(cookbook);
      // Execution may only move while no package has passed Download_Completed, which is an
      // earlier cutoff than the one for moving the download.
      if (mappedCookbook.Packages.Any(p => p.Status > PackageStatus.Download_Completed)) {

        return false;
      }

      // Execution may not come before the scheduled download. With the download at 10:00, a new
      // execution at 09:00 returns false, while 10:00 or later passes.
      if (newSchedule < mappedCookbook.ScheduledDownloadTimeUtc) {

        return false;
      }

      return true;
    }

    public async Task<bool> CanPackageBeAddedAsync(Guid cookbookId, Guid packageId) {

      var cookbook = await GetCookbookEntityAsync(cookbookId);
      if (cookbook == null) {

        return false;
      }
      
      // A package can be added only if the cookbook does not already hold its ID; with no
      // packages, All returns true.
      return cookbook.PackageEntities.All(p => p.PackageId != packageId);
    }

    public async Task<bool> CanPackageBeRemovedAsync(Guid cookbookId, Guid packageId) {

      var cookbook = await GetCookbookEntityAsync(cookbookId);
      if (cookbook == null) {

        return false;
      }
     
      // A package is removable only when the cookbook holds it; with no packages the result is
      // false.
      return cookbook.PackageEntities.Any(p => p.PackageId == packageId);
    }

    public async Task<bool> DoesCookbookExistAsync(Guid cookbookId) {

      // Uses the full eager-loading query of GetCookbookEntityAsync only to test whether a row
      // exists.
      var cookbook = await GetCookbookEntityAsync(cookbookId);
      return (cookbook != null);
    }

    public async Task<CookbookModel> GetCookbookAsync(Guid cookbookId) {

      using (var db = m_databaseContextProvider.BuildContext()) {

        // SingleOrDefaultAsync throws if more than one cookbook has this ID; when none match, null
        // is passed to the mapper. The Include on PackageEntities is repeated so that each
        // ThenInclude chain starts again from the packages. This loads transfers, executions and
        // each execution's instruction execution in one query.
        var cookbook = await db
        .CookbookEntities
        .Where(cookbook => cookbook.CookbookId == cookbookId)
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageTransferEntities)
            .ThenInclude(transfer => transfer.PackageEntity)
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageExecutionEntities)
            .ThenInclude(execution => execution.PackageEntity)
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageExecutionEntities)
            .ThenInclude(exec => exec.PackageInstructionExecutionEntity)
        .SingleOrDefaultAsync()
        .ConfigureAwait(false);

        // Mapping happens inside the using block, on entities whose related data the query has
        // already loaded.
        return m_mapper.Map<CookbookModel>(cookbook);
      }
    }

    public async Task<IEnumerable<CookbookModel>> GetCookbooksAsync() {

      using (var db = m_databaseContextProvider.BuildContext()) {

        // Loads every cookbook with the same related data as GetCookbookAsync, without filtering;
        // an empty table gives an empty list.
        var cookbooks = await db
        .CookbookEntities
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageTransferEntities)
            .ThenInclude(transfer => transfer.PackageEntity)
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageExecutionEntities)
            .ThenInclude(execution => execution.PackageEntity)
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageExecutionEntities)
            .ThenInclude(exec => exec.PackageInstructionExecutionEntity)
        .ToListAsync()
        .ConfigureAwait(false);

        return m_mapper.Map<List<CookbookModel>>(cookbooks);
      }
    }

    /// <summary>
    ///   Gets a cookbook by ID.
    /// </summary>
    /// <param name="cookbookId">The ID of the cookbook to retrieve.</param>
    /// <returns>The <see cref="CookbookEntity"/>, <see langword="null"/> if the cookbook is not found.</returns>
    private async Task<CookbookEntity?> GetCookbookEntityAsync(Guid cookbookId) {

      // The context is disposed on return, so callers get an entity whose related data must
      // already have been loaded by the includes below.
      using (var db = m_databaseContextProvider.BuildContext()) {

        var cookbook = await db
        .CookbookEntities
        .Where(cookbook => cookbook.CookbookId == cookbookId)
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageTransferEntities)
            .ThenInclude(transfer => transfer.PackageEntity)
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageExecutionEntities)
            .ThenInclude(execution => execution.PackageEntity)
        .Include(cookbook => cookbook.PackageEntities)
          .ThenInclude(package => package.PackageExecutionEntities)
            .ThenInclude(exec => exec.PackageInstructionExecutionEntity)
        .SingleOrDefaultAsync()
        .ConfigureAwait(false);

        return cookbook;
      }
    }
  }
}
