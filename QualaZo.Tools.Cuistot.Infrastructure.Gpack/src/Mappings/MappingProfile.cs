/*
 * Declares the AutoMapper conversions between package storage entities, build entities and domain
 * models. Each CreateMap covers one direction only, so the inventory and cache types list both
 * directions.
 */
using AutoMapper;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Mappings
{
    public class MappingProfile : Profile
    {
        public MappingProfile()
        {
            CreateMap<PackagePayloadEntity, PackagePayloadModel>();
            CreateMap<PackageManifestEntity, PackageManifestModel>();
            // Properties are matched by name, so PackagePayloadEntity.Expanded, which the build
            // entity lacks, stays false.
            CreateMap<PackagePayloadBuildEntity, PackagePayloadEntity>();
            CreateMap<PackageBuildEntity, PackageManifestEntity>();
            CreateMap<PackageInventoryEntity, PackageInventoryModel>();
            CreateMap<PackageInventoryModel, PackageInventoryEntity>();
            CreateMap<PackageInventoryCacheEntity, PackageInventoryCacheModel>();
            CreateMap<PackageInventoryCacheModel, PackageInventoryCacheEntity>();
            // InventoryAddPackageRequestHandler fills these two members from its request after
            // mapping.
            CreateMap<PackageManifestModel, PackageInventoryModel>()
                .ForMember(x => x.LastUpdate, opt => opt.Ignore())
                .ForMember(x => x.PackageReferenceId, opt => opt.Ignore());
        }
    }
}
