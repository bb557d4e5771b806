namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Entities
{
    using Lantedor.LicensePlateManagement.PlateReader.WebService.Diagnostics;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Web.Http;
    using System.Web.Http.Description;

    internal static class ApiDocumentation
    {
        /// <summary>
        /// Gets or sets the descriptions of the actions supported by this web api.
        /// </summary>
        public static Collection<ApiDescription> Descriptions { get; private set; }

        /// <summary>
        /// Initializes static members of the <see cref="ApiDocumentation"/> class.
        /// </summary>
        static ApiDocumentation()
        {
            Descriptions = new Collection<ApiDescription>();
        }

        /// <summary>
        /// Initializes the API documentation.
        /// </summary>
        /// <param name="configuration">Current http configuration</param>
        public static void Initialize(HttpConfiguration configuration)
        {
            var descriptions = configuration.Services.GetApiExplorer().ApiDescriptions;

            if (descriptions == null)
            {
                return;
            }

            Descriptions = descriptions;
        }

        /// <summary>
        /// Writes the API documentation to the Logger.
        /// </summary>
        public static void TraceDocumentation()
        {
            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "---------- API -----------");

            foreach (var description in Descriptions)
            {
                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "{0} {1}", description.HttpMethod, description.RelativePath);
            }

            Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "--------------------------");
        }
    }
}
