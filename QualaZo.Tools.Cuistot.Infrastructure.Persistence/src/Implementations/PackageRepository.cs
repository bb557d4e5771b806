/*
 * Reads package records through Entity Framework Core and maps them to PackageModel with
 * AutoMapper. It offers an existence check by ID, a single package by ID and all packages. Each
 * call opens and disposes its own context from the provider.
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
  public class PackageRepository : IPackageRepository {

    private readonly IDatabaseContextProvider m_databaseContextProvider;
    private readonly IMapper m_mapper;

    public PackageRepository(IDatabaseContextProvider databaseContextProvider, IMapper mapper) {

      m_databaseContextProvider = databaseContextProvider;
      m_mapper = mapper;
    }

    /// <summary>
    ///   <see cref="IPackageRepository.DoesPackageExistsAsync(Guid)"/>
    /// </summary>
    public async Task<bool> DoesPackageExistsAsync(Guid packageId) {

      using (var db = m_databaseContextProvider.BuildContext()) {

        // Loads only the package row with no related data; SingleOrDefaultAsync throws if more
        // than one package shares the ID.
        var package = await db
        .PackageEntities
        .SingleOrDefaultAsync(package => package.PackageId == packageId)
        .ConfigureAwait(false);

        return package != null;
      }
    }

    /// <summary>
    ///   <see cref="IPackageRepository.GetPackageAsync(Guid)"/>
    /// </summary>
    public async Task<PackageModel?> GetPackageAsync(Guid packageId) {

      using (var db = m_databaseContextProvider.BuildContext()) {

        // Eager-loads transfers and executions, each execution with its instruction execution, so
        // the model is complete after the context is disposed. When no package matches, the null
        // from SingleOrDefaultAsync is passed to the mapper.
        var package = await db
        .PackageEntities
        .Where(package => package.PackageId == packageId)
        .Include(package => package.PackageTransferEntities)
        .Include(package => package.PackageExecutionEntities)
          .ThenInclude(pee => pee.PackageInstructionExecutionEntity)
        .SingleOrDefaultAsync()
        .ConfigureAwait(false);

        return m_mapper.Map<PackageModel>(package);
      }
    }

    /// <summary>
    ///   <see cref="IPackageRepository.GetPackagesAsync()"/>
    /// </summary>
    public async Task<IEnumerable<PackageModel>> GetPackagesAsync() {

      using (var db = m_databaseContextProvider.BuildContext()) {

        // Loads the same related data as GetPackageAsync for every package, without filtering; an
        // empty table gives an empty list.
        var packages = await db
        .PackageEntities
        .Include(package => package.PackageTransferEntities)
        .Include(package => package.PackageExecutionEntities)
          .ThenInclude(pee => pee.PackageInstructionExecutionEntity)
        .ToListAsync()
        .ConfigureAwait(false);

        return m_mapper.Map<List<PackageModel>>(packages);
      }
    }
  }
}
