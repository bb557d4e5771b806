using System;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model required to start a push request.</summary>
    public class CreatePackagePushRequestViewModel
    {
        /// <summary>The original file name of the package to transfer.</summary>
        public string OriginalFileName { get; set; }

        /// <summary>The ID of the package to transfer.</summary>
        public string PackageId { get; set; }

        /// <summary>The low 32 bits of the size of the package to transfer.</summary>
        public Int32 SizeLow { get; set; }

        /// <summary>The high 32 bits of the size of the package to transfer.</summary>
        public Int32 SizeHigh { get; set; }
    }
}
