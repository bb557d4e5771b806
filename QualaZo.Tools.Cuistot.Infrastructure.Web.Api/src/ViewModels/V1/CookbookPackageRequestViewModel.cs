namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model describing a package requested in a cookbook.</summary>
    public class CookbookPackageRequestViewModel
    {
        /// <summary>Package name.</summary>
        public string Name { get; set; }

        /// <summary>Package repository Uri.</summary>
        public string SourceUri { get; set; }

        /// <summary>Package version.</summary>
        public string Version { get; set; }
    }
}
