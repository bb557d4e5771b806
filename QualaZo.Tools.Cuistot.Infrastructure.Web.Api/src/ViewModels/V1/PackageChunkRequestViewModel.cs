using System;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model required to push a chunk of a package to Cuistot.</summary>
    public class PackageChunkRequestViewModel
    {
        /// <summary>This chunk data encoded as a Base64 string.</summary>
        public string Data { get; set; }

        /// <summary>The Low 32 bits of the offset of the data within the package.</summary>
        public Int32 OffsetLow { get; set; }

        /// <summary>The High 32 bits of the offset of the data within the package.</summary>
        public Int32 OffsetHigh { get; set; }

        /// <summary>The package transfer ID assigned by Cuistot.</summary>
        public string PackageTransferId { get; set; }
    }
}
