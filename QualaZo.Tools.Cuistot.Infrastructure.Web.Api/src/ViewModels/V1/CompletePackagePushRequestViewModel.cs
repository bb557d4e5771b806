namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model required to complete a package upload.</summary>
    public class CompletePackagePushRequestViewModel
    {
        /// <summary>Package transfer ID</summary>
        public string PackageTransferId { get; set; }
    }
}
