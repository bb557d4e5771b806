using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model returned by the API for a list of Cookbooks.</summary>
    public class CookbooksViewModel
    {
        /// <summary>The cookbooks</summary>
        public IEnumerable<CookbookViewModel> Cookbooks { get; set; }
    }
}
