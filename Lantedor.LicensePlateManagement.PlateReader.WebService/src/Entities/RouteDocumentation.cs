namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Entities
{
    internal class RouteDocumentation
    {
        public ParameterDocumentation[] Parameters { get; set; }

        /// <summary>
        /// Gets or sets the URI path of the route.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the response of the route.
        /// </summary>
        public string Response { get; set; }

        /// <summary>
        /// Gets or sets the summary of the route.
        /// </summary>
        public string Summary { get; set; }
    }
}
