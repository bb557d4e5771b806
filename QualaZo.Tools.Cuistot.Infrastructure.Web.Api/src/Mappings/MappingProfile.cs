using System;
using System.Linq;
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Requests.Cookbook;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.JsonPatch.Operations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Mappings
{
    /// <summary>
    /// The maps between the view models of the API and the requests and models of the application,
    /// as the controllers and the update hub use them.
    /// </summary>
    public class MappingProfile : Profile
    {
        /// <summary>Creates the maps.</summary>
        public MappingProfile()
        {
            // Cookbooks
            CreateMap<CookbooksModel, CookbooksViewModel>();
            CreateMap<CookbookModel, CookbookViewModel>()
                .ForMember(v => v.Status, opt => opt.Ignore());
            CreateMap<PackageModel, PackageViewModel>()
                .ForMember(v => v.PackageExecution, opt => opt.MapFrom(p => p.PackageExecutions.LastOrDefault()))
                .ForMember(v => v.PackageTransfer, opt => opt.MapFrom(p => p.PackageTransfers.LastOrDefault()))
                .ForMember(v => v.ExecutionTime, opt => opt.MapFrom(p => p.PackageExecutions.Any()
                    ? p.PackageExecutions.Last().EndTime - p.PackageExecutions.Last().StartTime
                    : TimeSpan.Zero));
            CreateMap<PackageExecutionModel, PackageExecutionViewModel>();
            CreateMap<PackageTransferModel, PackageTransferViewModel>();
            CreateMap<CreateCookbookRequestViewModel, CreateCookbookRequest>();
            CreateMap<CookbookPackageRequestViewModel, CreatePackageRequest>();
            CreateMap<JsonPatchDocument<CookbookViewModel>, JsonPatchDocument<CookbookModel>>()
                .ConvertUsing(src => new JsonPatchDocument<CookbookModel>(
                    src.Operations.Select(o => new Operation<CookbookModel>(o.op, o.path, o.from, o.value)).ToList(),
                    src.ContractResolver));

            // Package push: 64-bit sizes and offsets come as two 32-bit halves, data as base64.
            CreateMap<CreatePackagePushRequestViewModel, InitiatePackagePushRequest>()
                .ForMember(r => r.PackageId, opt => opt.MapFrom(v => Guid.Parse(v.PackageId)))
                .ForMember(r => r.Size, opt => opt.MapFrom(v => ((long)v.SizeHigh << 32) | (uint)v.SizeLow));
            CreateMap<PackageChunkRequestViewModel, ApplyChunkPackagePushRequest>()
                .ForMember(r => r.PackageTransferId, opt => opt.MapFrom(v => Guid.Parse(v.PackageTransferId)))
                .ForMember(r => r.Offset, opt => opt.MapFrom(v => ((long)v.OffsetHigh << 32) | (uint)v.OffsetLow))
                .ForMember(r => r.Data, opt => opt.MapFrom(v => Convert.FromBase64String(v.Data)));
            CreateMap<CompletePackagePushRequestViewModel, CompletePackagePushRequest>()
                .ForMember(r => r.PackageTransferId, opt => opt.MapFrom(v => Guid.Parse(v.PackageTransferId)));

            // Inventory
            CreateMap<PackageInventoryCacheModel, InventoryItemsCacheViewModel>();
            CreateMap<PackageInventoryModel, InventoryItemViewModel>();
        }
    }
}
