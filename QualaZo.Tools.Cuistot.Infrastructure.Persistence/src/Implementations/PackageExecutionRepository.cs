/*
 * Reads package execution records and maps them to PackageExecutionModel with AutoMapper. One
 * method fetches a single execution by its ID, and the other fetches every execution belonging to
 * a package. Both eager-load the owning package with its transfers and its executions, each
 * execution with its instruction execution. Each call builds its own context from the provider and
 * disposes it after mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using AutoMapper;

using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;

using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Implementations {
  public class PackageExecutionRepository : IPackageExecutionRepository {

    private readonly IDatabaseContextProvider m_databaseContextProvider;
    private readonly IMapper m_mapper;

    public PackageExecutionRepository(IDatabaseContextProvider databaseContextProvider, IMapper mapper) {

      m_databaseContextProvider = databaseContextProvider;
      m_mapper = mapper;
    }

    /// <summary>
    ///   <see cref="IPackageExecutionRepository.GetPackageExecutionAsync(Guid)"/>
    /// </summary>
    public async Task<PackageExecutionModel?> GetPackageExecutionAsync(Guid packageExecutionId) {

      using (var db = m_databaseContextProvider.BuildContext()) {

        // The Include on PackageEntity is repeated so that a second ThenInclude chain can load the
        // package's executions alongside its transfers. SingleOrDefaultAsync throws on more than
        // one match and gives null when there is none, which is then handed to the mapper.
        var packageExecution = await db
        .PackageExecutionEntities
        .Where(execution => execution.PackageExecutionId == packageExecutionId)
        .Include(execution => execution.PackageEntity)
          .ThenInclude(pe => pe.PackageTransferEntities)
        .Include(execution => execution.PackageEntity)
          .ThenInclude(pe => pe.PackageExecutionEntities)
            .ThenInclude(pee => pee.PackageInstructionExecutionEntity)
        .SingleOrDefaultAsync()
        .ConfigureAwait(false);

        return m_mapper.Map<PackageExecutionModel>(packageExecution);
      }
    }

    /// <summary>
    ///   <see cref="IPackageExecutionRepository.GetPackageExecutionsAsync(Guid)"/>
    /// </summary>
    public async Task<IEnumerable<PackageExecutionModel>> GetPackageExecutionsAsync(Guid packageId) {

      using (var db = m_databaseContextProvider.BuildContext()) {

        // Filters through the PackageEntity navigation by package ID; an unknown package gives an
        // empty list, not null.
        var packageExecutions = await db
        .PackageExecutionEntities
        .Where(execution => execution.PackageEntity.PackageId == packageId)
        .Include(execution => execution.PackageEntity)
          .ThenInclude(pe => pe.PackageTransferEntities)
        .Include(execution => execution.PackageEntity)
          .ThenInclude(pe => pe.PackageExecutionEntities)
            .ThenInclude(pee => pee.PackageInstructionExecutionEntity)
        .ToListAsync()
        .ConfigureAwait(false);

        return m_mapper.Map<List<PackageExecutionModel>>(packageExecutions);
      }
    }
  }
}
