namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Constants
{
    /// <summary>
    ///   Provides a representation of media types.
    /// </summary>
    public static class MediaTypes
    {
        #region Nested Types

        /// <summary>
        ///   Provides a representation of application media types.
        /// </summary>
        public static class Application
        {
            #region Fields

            /// <summary>
            ///   Provides the representation of the json media type.
            /// </summary>
            public const string Json = "application/json";

            /// <summary>
            ///   Provides the representation of the json patch media type.
            /// </summary>
            public const string JsonPatch = "application/json-patch+json";

            /// <summary>
            ///   Provides the representation of the application media type group.
            /// </summary>
            public const string Prefix = "application/";

            #endregion
        }

        #endregion
    }

    /// <summary>
    ///   Provides a representation of route constants used by the presentation layer.
    /// </summary>
    public static class RouteConstants
    {
        #region Fields

        /// <summary>
        ///   Provides the representation of a versioned controller route prefix.
        /// </summary>
        public const string ApiControllerPrefix = "api/v{version:apiVersion}";

        /// <summary>
        ///   Provides the representation of the cookbook controllers route prefix.
        /// </summary>
        public const string CookbookRoutePrefix = "api/v{version:apiVersion}/cookbooks";

        /// <summary>
        ///   Provides the representation of the inventory controllers route prefix.
        /// </summary>
        public const string InventoryRoutePrefix = "api/v{version:apiVersion}/inventory";

        /// <summary>
        ///   Provides the representation of the package controllers route prefix.
        /// </summary>
        public const string PackageRoutePrefix = "api/v{version:apiVersion}/packages";

        #endregion

        #region Nested Types

        /// <summary>
        ///   Provides the representation of common route constraints.
        /// </summary>
        public static class Constraints
        {
            #region Properties

            /// <summary>
            ///   Provides the representation of the Cookbook ID constraint.
            /// </summary>
            public const string CookbookId = "{" + Parameters.CookbookId + "}";

            /// <summary>
            ///   Provides the representation of the Package ID constraint.
            /// </summary>
            public const string PackageId = "{" + Parameters.PackageId + "}";

            #endregion
        }

        /// <summary>
        ///   Provides the representation of common route parameter names.
        /// </summary>
        public static class Parameters
        {
            #region Fields

            /// <summary>
            ///   Provides the representation of the ApiVersion route parameter name.
            /// </summary>
            public const string ApiVersion = "version";

            /// <summary>
            ///   Provides the representation of the chunk URL name.
            /// </summary>
            public const string Chunk = "chunk";

            /// <summary>
            ///   Provides the representation of the complete URL name.
            /// </summary>
            public const string Complete = "complete";

            /// <summary>
            ///   Provides the representation of the Cookbook ID URL name.
            /// </summary>
            public const string CookbookId = "cookbookId";

            /// <summary>
            ///   Provides the representation of the empty string.
            /// </summary>
            public const string Empty = "";

            /// <summary>
            ///   Provides the representation of the Package ID URL name.
            /// </summary>
            public const string PackageId = "packageId";

            #endregion
        }

        #endregion
    }
}
