/*
 * Converts persistence entities into domain models and turns "requested" notifications into new
 * entities, all through AutoMapper maps. Integer columns are cast to domain enums, and package ids
 * are copied up from the related package entity. Nested collections reuse the maps declared
 * alongside them, so a cookbook maps its packages, and each package maps its executions and
 * transfers.
 */
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Mappings
{
    /// <summary>
    /// The mapping configuration for the persistence context.
    /// </summary>
    public class MappingProfile : Profile
    {
        /// <summary>
        /// Registers every map once, when AutoMapper builds its configuration from this profile.
        /// </summary>
        public MappingProfile()
        {
            // Packages are filled through the PackageEntity-to-PackageModel map further down.
            CreateMap<CookbookEntity, CookbookModel>()
                .ForMember(a => a.Packages, opt => opt.MapFrom(p => p.PackageEntities));

            // PackageId is read through the PackageEntity navigation, so it depends on that
            // related entity being loaded.
            CreateMap<PackageExecutionEntity, PackageExecutionModel>()
                .ForMember(a => a.RecipeType, opt => opt.MapFrom(p => (RecipeType) p.RecipeType))
                .ForMember(a => a.Status, opt => opt.MapFrom(p => (ExecutionStatus) p.Status))
                .ForMember(a => a.PackageInstructionExecution,
                    opt => opt.MapFrom(c => c.PackageInstructionExecutionEntity))
                .ForMember(a => a.PackageId, opt => opt.MapFrom(p => p.PackageEntity.PackageId));

            // Members are matched by name only.
            CreateMap<PackageInstructionExecutionEntity, PackageInstructionExecutionModel>();

            CreateMap<PackageTransferEntity, PackageTransferModel>()
                .ForMember(a => a.Status, opt => opt.MapFrom(p => (TransferStatus) p.Status))
                .ForMember(a => a.PackageId, opt => opt.MapFrom(p => p.PackageEntity.PackageId));

            CreateMap<PackageEntity, PackageModel>()
                .ForMember(a => a.PackageExecutions,
                    opt => opt.MapFrom(p => p.PackageExecutionEntities))
                .ForMember(a => a.PackageTransfers,
                    opt => opt.MapFrom(p => p.PackageTransferEntities))
                .ForMember(a => a.Status, opt => opt.MapFrom(p => (PackageStatus) p.Status));

            // The notification's EntityId becomes the PackageId. Status is always set to 1,
            // whatever the notification holds.
            CreateMap<PackageRequestedNotification, PackageEntity>()
                .ForMember(a => a.PackageId, opt => opt.MapFrom(p => p.EntityId))
                .ForMember(a => a.Name, opt => opt.MapFrom(p => p.Name))
                .ForMember(a => a.SourceUri, opt => opt.MapFrom(p => p.SourceUri))
                .ForMember(a => a.Status, opt => opt.MapFrom(p => 1));

            // EntityId becomes CookbookId; the other members are matched by name.
            CreateMap<CookbookRequestedNotification, CookbookEntity>()
                .ForMember(a => a.CookbookId, opt => opt.MapFrom(p => p.EntityId))
                .ForMember(a => a.Description, opt => opt.MapFrom(p => p.Description));
        }
    }
}
